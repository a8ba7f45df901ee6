/*
 * Bundles the conditions for one coloring run: the target system, three sets of support element
 * ids for the coloring, span-reference and strength scopes, and optional allowable spans LSX and
 * LSY in metres. The constructor rejects a null system or a null collection. It then copies each
 * collection into an ImmutableArray, so later changes to the caller's collection do not reach the
 * record. Record equality compares ImmutableArray by its underlying array instance, so two
 * conditions built from lists with equal contents are not equal.
 */
using System.Collections.Immutable;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

/// <summary>
/// 支持間隔色分け条件Value Objectを表すクラス
/// </summary>
/// <returns>支持間隔色分け条件Value Object</returns>
public sealed record SupportSpanColoringConditionValueObject
{
    /// <summary>
    /// 支持間隔色分け対象系統Value Objectを取得する
    /// </summary>
    public SupportSpanSystemValueObject System { get; }

    /// <summary>
    /// 色分け対象となる支持部材のElement ID配列を取得する
    /// </summary>
    public ImmutableArray<ElementIdValueObject> ColorScopeComponentIds { get; }

    /// <summary>
    /// 支持間隔等を参照する支持部材のElement ID配列を取得する
    /// </summary>
    public ImmutableArray<ElementIdValueObject> SupportSpanScopeComponentIds { get; }

    /// <summary>
    /// 強度計算対象の支持部材のElement ID配列を取得する
    /// </summary>
    public ImmutableArray<ElementIdValueObject> StrengthScopeComponentIds { get; }

    /// <summary>
    /// 許容支持間隔LSX(m)を取得する
    /// </summary>
    public double? AllowableLsx { get; }

    /// <summary>
    /// 許容支持間隔LSY(m)を取得する
    /// </summary>
    public double? AllowableLsy { get; }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="system">支持間隔色分け対象系統Value Object</param>
    /// <param name="colorScopeComponentIds">色分け対象となる支持部材のElement ID配列</param>
    /// <param name="supportSpanScopeComponentIds">支持間隔等を参照する支持部材のElement ID配列</param>
    /// <param name="strengthScopeComponentIds">強度計算対象の支持部材のElement ID配列</param>
    /// <param name="allowableLsx">許容支持間隔LSX(m)</param>
    /// <param name="allowableLsy">許容支持間隔LSY(m)</param>
    /// <exception cref="ArgumentNullException">引数が指定されていない場合にスローされる例外</exception>
    public SupportSpanColoringConditionValueObject(
        SupportSpanSystemValueObject system,
        IReadOnlyCollection<ElementIdValueObject> colorScopeComponentIds,
        IReadOnlyCollection<ElementIdValueObject> supportSpanScopeComponentIds,
        IReadOnlyCollection<ElementIdValueObject> strengthScopeComponentIds,
        double? allowableLsx,
        double? allowableLsy)
    {
        // Only the references are checked here; empty collections and null allowable spans are
        // both accepted.
        ArgumentNullException.ThrowIfNull(system);

        ArgumentNullException.ThrowIfNull(colorScopeComponentIds);

        ArgumentNullException.ThrowIfNull(supportSpanScopeComponentIds);

        ArgumentNullException.ThrowIfNull(strengthScopeComponentIds);

        System =
            system;

        // CreateRange keeps the source order and any duplicate ids. An empty source gives an
        // empty, non-default array, so the property is safe to enumerate.
        ColorScopeComponentIds =
            ImmutableArray.CreateRange(colorScopeComponentIds);

        // This copy is independent of the other two, so one id may appear in several scopes.
        SupportSpanScopeComponentIds =
            ImmutableArray.CreateRange(supportSpanScopeComponentIds);

        StrengthScopeComponentIds =
            ImmutableArray.CreateRange(strengthScopeComponentIds);

        // A null value means no LSX limit was given, and no range or sign check is applied to a
        // supplied value.
        AllowableLsx =
            allowableLsx;

        // LSY is handled the same way as LSX, so either one may be null while the other is set.
        AllowableLsy =
            allowableLsy;
    }
}
