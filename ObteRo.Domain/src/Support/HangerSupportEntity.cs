/*
 * Support entity for a plain hanger that, once the busduct layout is known, derives the effective
 * length of its horizontal member and the pitch of its hanging bolts. There are two ways to
 * construct it: the public constructor takes an id, a position and a color, and CreateForPlacement
 * null-checks its arguments before calling the private constructor, which passes no color. Both
 * length properties hold their default value until DetermineOperationLengths runs, so callers must
 * invoke it before reading them.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

/// <summary>
/// つり支持（通常）のSupportEntity。
/// 主梁長さと吊りボルトピッチを計算する。
/// <list type="bullet">
/// <item>追加支持部材データ</item>
/// </list>
/// </summary>
public sealed class HangerSupportEntity : SupportEntity
{
    /// <summary>
    /// Lsx [mm]。追加支持部材（主梁）の有効長さ
    /// </summary>
    public LengthValueObject HorizontalMemberLength { get; private set; } = default!;
    /// <summary>
    /// Lsy [mm]。追加支持部材（吊りボルト）のピッチ
    /// </summary>
    public LengthValueObject HangingBoltPitch { get; private set; } = default!;
    
    public HangerSupportEntity(ElementIdValueObject id, PositionValueObject position, RgbColorValueObject color) : base(id, position, color) { }

    private HangerSupportEntity(ElementIdValueObject componentId, PositionValueObject placementPoint) : base(componentId, placementPoint) { }

    /// <summary>
    /// 配置ワークフロー向けに、ビルド基準点・色なしの配置用エンティティを生成します。
    /// </summary>
    public static HangerSupportEntity CreateForPlacement(ElementIdValueObject componentId, PositionValueObject placementPoint)
    {
        ArgumentNullException.ThrowIfNull(componentId);
        ArgumentNullException.ThrowIfNull(placementPoint);

        return new(componentId, placementPoint);
    }

    /// <summary>
    /// つり支持（通常）の運転長を決定。
    /// </summary>
    /// <param name="layoutDirection">配置方向（左右か上下か等）</param>
    /// <param name="busductWidth">バスダクトの幅[mm]。</param>
    /// <param name="busductHeight">バスダクトの高さ[mm]。</param>
    public override void DetermineOperationLengths(BusductLayoutDirectionValueObject layoutDirection, LengthValueObject busductWidth, LengthValueObject busductHeight)
    {
        ArgumentNullException.ThrowIfNull(layoutDirection);
        ArgumentNullException.ThrowIfNull(busductWidth);
        ArgumentNullException.ThrowIfNull(busductHeight);

        this.HorizontalMemberLength = CalculateHorizontalMemberLength(layoutDirection, busductWidth, busductHeight);
        // The pitch is derived from the length assigned just above, so these two assignments must
        // stay in this order. The pitch equals that length minus
        // SupportConstants.HangerBoltPitchMarginMillimeters.
        this.HangingBoltPitch = new(this.HorizontalMemberLength.Value - SupportConstants.HangerBoltPitchMarginMillimeters);
    }
}
