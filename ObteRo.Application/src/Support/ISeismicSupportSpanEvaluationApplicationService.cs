using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

/// <summary>
/// 地震時配管等クランプ支持間隔計算のユースケース
/// </summary>
public interface ISeismicSupportSpanEvaluationApplicationService
{
    /// <summary>
    /// 選択されたバスダクトIDと対象範囲の判定結果から、支持間隔計算を実行する
    /// </summary>
    IReadOnlyList<SupportSpanCalculationResultValueObject> CalculateSupportSpans(
        ElementIdValueObject selectedBusductId,
        SeismicTargetScopeResultValueObject targetScopeResult);
}
