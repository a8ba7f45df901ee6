using ObteRo.Domain.Busduct;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

/// <summary>
/// 支持材種別ごとの強度計算ユースケース
/// </summary>
public interface ISupportTypeStrengthCalculationApplicationService
{
    /// <summary>
    /// このサービスが扱う強度計算種別
    /// </summary>
    SupportStrengthCalculationTypeEnum CalculationType { get; }

    /// <summary>
    /// フォーム表示時に色付けするための横方向部材と縦方向部材の強度判定結果を取得する。
    /// </summary>
    (SupportStrengthDecisionValueObject HorizontalMemberDecision, SupportStrengthDecisionValueObject VerticalMemberDecision) EvaluateMemberStrengthDecisionsForColoring(
        SupportStrengthCalculationTargetValueObject calculationTarget,
        SeismicBusductEntity busduct,
        HorizontalSeismicCoefficientValueObject? horizontalSeismicCoefficient,
        VerticalSeismicCoefficientValueObject? verticalSeismicCoefficient,
        AdditionalSystemsLoadValueObject? additionalSystemsLoad = null);
}
