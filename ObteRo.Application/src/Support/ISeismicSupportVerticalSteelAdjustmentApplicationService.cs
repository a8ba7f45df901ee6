using ObteRo.Domain.Instance;

namespace ObteRo.Application.Support;

/// <summary>
/// 支持材の縦鋼材長さを天井まで調整するユースケース
/// </summary>
public interface ISeismicSupportVerticalSteelAdjustmentApplicationService
{
    /// <summary>
    /// 指定した支持材だけを調整する。
    /// </summary>
    (
        IReadOnlyList<ElementIdValueObject> AppliedIds,
        IReadOnlyList<ElementIdValueObject> UnappliedIds,
        int AdjustmentTargetSupportCount) ExecuteAdjustmentForSupports(
            IReadOnlyCollection<ElementIdValueObject> supportIds);

    /// <summary>
    /// 対象範囲の構成部材を支持する支持材を調整する。
    /// </summary>
    (
        IReadOnlyList<ElementIdValueObject> AppliedIds,
        IReadOnlyList<ElementIdValueObject> UnappliedIds,
        int AdjustmentTargetSupportCount) ExecuteAdjustment(
            IReadOnlyCollection<ElementIdValueObject> scopeComponentIds);
}
