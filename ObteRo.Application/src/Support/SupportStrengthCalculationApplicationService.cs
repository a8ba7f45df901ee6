/*
 * Dispatches support strength evaluation to per-type services keyed by their strength calculation
 * type, and builds extra arm loads for supports that several span results share. The constructor
 * builds the lookup once and rejects an empty list or duplicate registrations. The overload that
 * takes a span result converts it into a calculation target and calls the overload that takes a
 * target. That overload runs the target's coefficient check and forwards to the service registered
 * for the target's type.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

public sealed class SupportStrengthCalculationApplicationService
{
    private readonly IReadOnlyDictionary<SupportStrengthCalculationTypeEnum, ISupportTypeStrengthCalculationApplicationService> _servicesByCalculationType;

    public SupportStrengthCalculationApplicationService(
        IReadOnlyList<ISupportTypeStrengthCalculationApplicationService> services)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (services.Count == 0)
            throw new ArgumentException("支持材種別ごとの強度計算サービスは1件以上である必要があります。", nameof(services));

        var servicesByType = new Dictionary<SupportStrengthCalculationTypeEnum, ISupportTypeStrengthCalculationApplicationService>();
        // Two services that declare the same type make construction fail, instead of the later one
        // silently replacing the earlier one; the order of the list decides only which duplicate
        // is reported.
        for (int i = 0; i < services.Count; i++)
        {
            var service = services[i];
            ArgumentNullException.ThrowIfNull(service, nameof(service));
            if (servicesByType.ContainsKey(service.CalculationType))
                throw new ArgumentException($"強度計算種別「{service.CalculationType}」の強度計算サービスが重複しています。", nameof(services));

            servicesByType[service.CalculationType] = service;
        }

        _servicesByCalculationType = servicesByType;
    }

    public (SupportStrengthDecisionValueObject HorizontalDecision, SupportStrengthDecisionValueObject VerticalDecision) EvaluateMemberStrengthDecisionsForColoring(
        SupportStrengthCalculationTargetValueObject calculationTarget,
        SeismicBusductEntity busduct,
        HorizontalSeismicCoefficientValueObject horizontalSeismicCoefficient,
        VerticalSeismicCoefficientValueObject verticalSeismicCoefficient,
        AdditionalSystemsLoadValueObject? additionalSystemsLoad = null)
    {
        ArgumentNullException.ThrowIfNull(calculationTarget);
        ArgumentNullException.ThrowIfNull(busduct);
        // The target's coefficient check runs before the service lookup, so anything it rejects is
        // reported ahead of an unsupported type.
        calculationTarget.EnsureRequiredSeismicCoefficients(horizontalSeismicCoefficient, verticalSeismicCoefficient);

        if (!_servicesByCalculationType.TryGetValue(calculationTarget.CalculationType, out var service))
            throw new InvalidOperationException($"選択した支持材（種別: {calculationTarget.CalculationType}）の強度判定には対応していません。");

        return service.EvaluateMemberStrengthDecisionsForColoring(
            calculationTarget,
            busduct,
            horizontalSeismicCoefficient,
            verticalSeismicCoefficient,
            additionalSystemsLoad);
    }

    public IReadOnlyDictionary<ElementIdValueObject, AdditionalSystemsLoadValueObject> BuildSelectedSystemArmLoads(
        IReadOnlyList<SupportSpanCalculationResultValueObject> results,
        SeismicBusductEntity busduct)
    {
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(busduct);

        var map = new Dictionary<ElementIdValueObject, AdditionalSystemsLoadValueObject>();
        var seen = new HashSet<ElementIdValueObject>();
        foreach (var result in results)
        {
            // HashSet.Add returns false on a repeat. So the first result for each support adds
            // nothing, only its second and later results add loads, and a support seen once gets
            // no entry at all. For example, three results for support A yield one entry holding
            // the second and third loads combined through Add.
            if (!seen.Add(result.SupportElementId))
            {
                var addLoad = new AdditionalSystemsLoadValueObject(
                    busduct.UnitWeight,
                    result.HorizontalSupportSpanForStrengthCalculation,
                    result.SeismicSupportSpanForStrengthCalculation);

                if (map.TryGetValue(result.SupportElementId, out var existing))
                    map[result.SupportElementId] = existing.Add(addLoad);
                else
                    map[result.SupportElementId] = addLoad;
            }
        }
        return map;
    }

    /// <summary>
    /// 指定した支持材 1 件の水平／鉛直の強度判定結果を算出する（配色判定用）
    /// </summary>
    public (SupportStrengthDecisionValueObject HorizontalDecision, SupportStrengthDecisionValueObject VerticalDecision) EvaluateMemberStrengthDecisionsForColoring(
        SupportSpanCalculationResultValueObject supportSpanResult,
        SeismicBusductEntity busduct,
        HorizontalSeismicCoefficientValueObject horizontalSeismicCoefficient,
        VerticalSeismicCoefficientValueObject verticalSeismicCoefficient,
        AdditionalSystemsLoadValueObject? additionalSystemsLoad = null)
    {
        ArgumentNullException.ThrowIfNull(supportSpanResult);
        ArgumentNullException.ThrowIfNull(busduct);

        // The span result is first turned into a strength calculation target, so both overloads
        // share one dispatch path.
        var calculationTarget = SupportStrengthCalculationTargetValueObject.CreateFromSupportSpanResult(supportSpanResult);

        return EvaluateMemberStrengthDecisionsForColoring(
            calculationTarget,
            busduct,
            horizontalSeismicCoefficient,
            verticalSeismicCoefficient,
            additionalSystemsLoad);
    }
}
