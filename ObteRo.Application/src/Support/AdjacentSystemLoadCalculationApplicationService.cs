/*
 * Computes, for each support in the support-span system that contains the selected busduct, the
 * extra load coming from other busducts found inside that support's bounding box.
 * CalculateAdditionalLoads loads the system and gathers its component IDs. For every support it
 * calls CalculateAdditionalLoadForSupport, which asks the adjacent-component repository for
 * components in the box, keeps only those that resolve to busducts, and sums the loads of their
 * span results that point at this support. Span results are cached per adjacent component for the
 * whole call. A per-support set stops an attached component from being counted twice. Supports
 * whose horizontal and seismic loads are both non-positive are left out of the result.
 */
using ObteRo.Application.Seismic;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

public sealed class AdjacentSystemLoadCalculationApplicationService
{
    private readonly ISupportSpanSystemRepository _supportSpanSystemRepository;
    private readonly IAdjacentSystemComponentRepository _adjacentComponentRepository;
    private readonly ISeismicBusductRepository _busductRepository;
    private readonly ISeismicTargetScopeEvaluationApplicationService _targetScopeService;
    private readonly ISeismicSupportSpanEvaluationApplicationService _supportSpanService;

    public AdjacentSystemLoadCalculationApplicationService(
        ISupportSpanSystemRepository supportSpanSystemRepository,
        IAdjacentSystemComponentRepository adjacentComponentRepository,
        ISeismicBusductRepository busductRepository,
        ISeismicTargetScopeEvaluationApplicationService targetScopeService,
        ISeismicSupportSpanEvaluationApplicationService supportSpanService)
    {
        ArgumentNullException.ThrowIfNull(supportSpanSystemRepository);
        ArgumentNullException.ThrowIfNull(adjacentComponentRepository);
        ArgumentNullException.ThrowIfNull(busductRepository);
        ArgumentNullException.ThrowIfNull(targetScopeService);
        ArgumentNullException.ThrowIfNull(supportSpanService);

        _supportSpanSystemRepository = supportSpanSystemRepository;
        _adjacentComponentRepository = adjacentComponentRepository;
        _busductRepository = busductRepository;
        _targetScopeService = targetScopeService;
        _supportSpanService = supportSpanService;
    }

    public IReadOnlyDictionary<ElementIdValueObject, AdditionalSystemsLoadValueObject> CalculateAdditionalLoads(
        ElementIdValueObject selectedBusductId)
    {
        ArgumentNullException.ThrowIfNull(selectedBusductId);

        var supportSpanSystem = _supportSpanSystemRepository.GetSupportSpanSystem(selectedBusductId);
        // A set, so that a component listed more than once is passed to the bounding-box search
        // only once.
        var selectedComponentIds = new HashSet<ElementIdValueObject>();
        foreach (var component in supportSpanSystem.Components)
            selectedComponentIds.Add(component.ElementId);

        var result = new Dictionary<ElementIdValueObject, AdditionalSystemsLoadValueObject>();
        // Lives for this call only, so an adjacent busduct lying in several supports' boxes has
        // its scope evaluated and its spans calculated just once.
        var spanResultCache = new Dictionary<ElementIdValueObject, IReadOnlyList<SupportSpanCalculationResultValueObject>>();
        // Keyed by support ID, so if the same support ID appears twice in Supports, the second
        // pass reuses the set and skips attached components already counted for that support.
        var processedAttachedComponentIdsBySupport = new Dictionary<ElementIdValueObject, HashSet<ElementIdValueObject>>();
        foreach (var support in supportSpanSystem.Supports)
        {
            if (!processedAttachedComponentIdsBySupport.TryGetValue(
                    support.ElementId,
                    out var processedAttachedComponentIds))
            {
                processedAttachedComponentIds = new HashSet<ElementIdValueObject>();
                processedAttachedComponentIdsBySupport[support.ElementId] = processedAttachedComponentIds;
            }

            var additionalLoad = CalculateAdditionalLoadForSupport(
                support,
                selectedComponentIds,
                spanResultCache,
                processedAttachedComponentIds);
            // A support is dropped only when both loads are zero or negative; for example,
            // horizontal 0 with seismic 3 is still kept.
            if (additionalLoad.HorizontalLoad <= 0d && additionalLoad.SeismicLoad <= 0d)
                continue;

            // Repeated support IDs add their loads together instead of overwriting the earlier
            // entry.
            if (result.TryGetValue(support.ElementId, out var existing))
                result[support.ElementId] = existing.Add(additionalLoad);
            else
                result[support.ElementId] = additionalLoad;
        }

        return result;
    }

    private AdditionalSystemsLoadValueObject CalculateAdditionalLoadForSupport(
        SupportSpanSupportValueObject support,
        IReadOnlyCollection<ElementIdValueObject> selectedComponentIds,
        Dictionary<ElementIdValueObject, IReadOnlyList<SupportSpanCalculationResultValueObject>> spanResultCache,
        HashSet<ElementIdValueObject> processedAttachedComponentIds)
    {
        var adjacentComponentIds = _adjacentComponentRepository.FindComponentsInBoundingBox(
            support.BoundingBox,
            selectedComponentIds);
        // An empty box contributes nothing, so the repository lookups below are skipped.
        if (adjacentComponentIds.Count == 0)
            return AdditionalSystemsLoadValueObject.Zero;

        var additionalLoad = AdditionalSystemsLoadValueObject.Zero;
        foreach (var componentId in adjacentComponentIds)
        {
            var busduct = _busductRepository.FindById(componentId);
            // Adjacent components that are not busducts add no load.
            if (busduct is null)
                continue;

            if (!spanResultCache.TryGetValue(componentId, out var spanResults))
            {
                var targetScope = _targetScopeService.EvaluateScope(componentId);
                spanResults = _supportSpanService.CalculateSupportSpans(componentId, targetScope);
                spanResultCache[componentId] = spanResults;
            }

            foreach (var spanResult in spanResults)
            {
                // An adjacent busduct's span results cover all of its own supports, so only the
                // rows for the support being evaluated are used.
                if (!spanResult.SupportElementId.Equals(support.ElementId))
                    continue;
                // HashSet.Add returns false for an ID already in the set, so an attached component
                // counts at most once per support.
                if (!processedAttachedComponentIds.Add(spanResult.AttachedComponentElementId))
                    continue;

                // Each matching span adds a load built from the adjacent busduct's unit weight and
                // its horizontal and seismic strength-calculation spans.
                additionalLoad = additionalLoad.Add(new AdditionalSystemsLoadValueObject(
                    busduct.UnitWeight,
                    spanResult.HorizontalSupportSpanForStrengthCalculation,
                    spanResult.SeismicSupportSpanForStrengthCalculation));
            }
        }

        return additionalLoad;
    }
}
