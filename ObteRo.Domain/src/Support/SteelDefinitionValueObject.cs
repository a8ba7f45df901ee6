/*
 * Pairs a steel material with a short-term and a long-term set of allowable stresses, and none of
 * the three may be null. Callers either choose one set by term through GetAllowableStress, or ask
 * for the short-term bending stress already tagged with its term. Each stress set has been
 * validated by its own constructor, so this record only checks that the references are present.
 */
namespace ObteRo.Domain.Support;

/// <summary>
/// 鋼材定義値オブジェクトを表します。
/// </summary>
public sealed record SteelDefinitionValueObject
{
    /// <summary>
    /// 材質を取得します。
    /// </summary>
    public SteelMaterialValueObject Material { get; }

    /// <summary>
    /// 短期許容応力度を取得します。
    /// </summary>
    public SteelAllowableStressValueObject ShortTermAllowableStress { get; }

    /// <summary>
    /// 長期許容応力度を取得します。
    /// </summary>
    public SteelAllowableStressValueObject LongTermAllowableStress { get; }

    /// <summary>
    /// 鋼材定義値オブジェクトを初期化します。
    /// </summary>
    /// <param name="material">材質。</param>
    /// <param name="shortTermAllowableStress">短期許容応力度。</param>
    /// <param name="longTermAllowableStress">長期許容応力度。</param>
    public SteelDefinitionValueObject(
        SteelMaterialValueObject material,
        SteelAllowableStressValueObject shortTermAllowableStress,
        SteelAllowableStressValueObject longTermAllowableStress)
    {
        // All three null checks run before any assignment, so a failed construction leaves no
        // partly built object behind.
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(shortTermAllowableStress);
        ArgumentNullException.ThrowIfNull(longTermAllowableStress);

        Material = material;
        ShortTermAllowableStress = shortTermAllowableStress;
        LongTermAllowableStress = longTermAllowableStress;
    }

    /// <summary>
    /// 指定した期間の許容応力度を取得します。
    /// </summary>
    /// <param name="term">期間。</param>
    /// <returns>許容応力度。</returns>
    public SteelAllowableStressValueObject GetAllowableStress(AllowableStressTermEnum term)
    {
        // Only the two named terms are mapped. Any other value, such as an integer cast to the
        // enum, throws rather than falling back to a default set.
        return term switch
        {
            AllowableStressTermEnum.ShortTerm => ShortTermAllowableStress,
            AllowableStressTermEnum.LongTerm => LongTermAllowableStress,
            _ => throw new ArgumentOutOfRangeException(nameof(term), "許容応力度区分が不正です。")
        };
    }

    /// <summary>
    /// 短期の許容曲げ応力値オブジェクトを取得します。
    /// </summary>
    /// <returns>短期の許容曲げ応力値オブジェクト。</returns>
    public AllowableBendingStressValueObject GetShortTermAllowableBendingStress()
    {
        // Passes through the short-term bending value unchanged together with the ShortTerm tag.
        // For example, a short-term set built with 235.0 for bending yields a value object
        // carrying 235.0 and ShortTerm.
        return new AllowableBendingStressValueObject(
            ShortTermAllowableStress.AllowableBendingStress,
            AllowableStressTermEnum.ShortTerm);
    }
}
