using ObteRo.Domain.Ceiling;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

/// <summary>
/// Adjusts the vertical steel length of seismic supports.
/// </summary>
public interface ISeismicSupportVerticalSteelAdjustmentRepository
{
    /// <summary>
    /// Ceilings that can act as targets.
    /// </summary>
    IReadOnlyList<CeilingValueObject> GetCeilingCandidates();

    /// <summary>
    /// scopeComponentIds に配置範囲内の構造コンポーネントを渡すと、範囲フィルタを適用する。
    /// </summary>
    IReadOnlyList<(ElementIdValueObject SupportId, PositionValueObject CenterPosition)> GetAdjustmentTargetSupports(
        IReadOnlyCollection<ElementIdValueObject> scopeComponentIds);

    /// <summary>
    /// Looks supports up by id, with no range filter.
    /// </summary>
    IReadOnlyList<(ElementIdValueObject SupportId, PositionValueObject CenterPosition)> GetAdjustmentTargetSupportsByIds(
        IReadOnlyCollection<ElementIdValueObject> supportIds);

    /// <summary>
    /// Lengths are in feet; returns the ids of the supports that were set.
    /// </summary>
    IReadOnlyList<ElementIdValueObject> SetVerticalSteelLengths(
        IReadOnlyList<(ElementIdValueObject SupportId, double LengthFt)> adjustments);
}
