/*
 * Resolves a selected busduct family instance into two start connectors, then walks the connected
 * run outward from each one with a shared traversal domain service. GetTraversalFromBusduct
 * returns both side lists as walked, plus whether the document has ceiling candidates.
 * GetPlacementScopeComponents merges the two sides into one ordered list and keeps only the
 * requested ids. Both methods use the same connector resolution and start-step creation. Each call
 * builds its own traversal repository, and only the first method gives it ceiling candidates.
 */
using Autodesk.Revit.DB;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using ObteRo.Domain.Ceiling;
using ObteRo.Domain.SystemComponent;
using ObteRo.Domain.Instance;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Ceiling;
using ObteRo.Infrastructure.Converters;

namespace ObteRo.Infrastructure.Seismic;

public sealed class SeismicSystemComponentRepository : ISeismicSystemComponentRepository
{
    private readonly Document _document;
    private readonly ConnectorRepository _connectorRepository;
    /// <summary>
    /// A single instance is reused for every traversal this repository runs, across both public
    /// methods and both sides of each.
    /// </summary>
    private readonly SeismicSystemComponentTraversalDomainService _traversalDomainService = new();

    public SeismicSystemComponentRepository(Document document, ConnectorRepository connectorRepository)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(connectorRepository);
        _document = document;
        _connectorRepository = connectorRepository;
    }

    /// <summary>
    /// Returns the two side lists in the order the domain service produced them, plus the ceiling
    /// flag. An id that is not a family instance, or a piece whose connectors cannot be resolved,
    /// ends in InvalidOperationException.
    /// </summary>
    public SeismicSystemComponentTraversalValueObject GetTraversalFromBusduct(
        ElementIdValueObject selectedBusductId)
    {
        ArgumentNullException.ThrowIfNull(selectedBusductId);

        var selectedBusductElementId = RevitTypeConverter.ToElementId(selectedBusductId);
        // Rejects ids that are missing or that are not family instances.
        if (_document.GetElement(selectedBusductElementId) is not FamilyInstance selectedBusduct)
        {
            throw new InvalidOperationException("選択した要素が構成部材ではありません。");
        }

        var (firstConnector, secondConnector) = ResolvePrimaryAndSecondaryConnectors(selectedBusduct);

        // Ceiling candidates are queried again on every call and handed to the traversal
        // repository built below.
        var ceilingCandidates = CeilingCandidateRepository.GetCandidates(_document);
        // Recorded before traversal so callers can tell whether ceilings were found in the
        // document at all.
        var hasCeilingCandidate = ceilingCandidates.Count > 0;

        var traversalRepository = new SystemComponent.SeismicSystemComponentTraversalRepository(_document, ceilingCandidates);
        var firstStep = traversalRepository.CreateStartStep(selectedBusduct, firstConnector);
        // Walks outward from each end separately; for a piece with one connector, both steps start
        // from that same connector.
        var secondStep = traversalRepository.CreateStartStep(selectedBusduct, secondConnector);

        var firstSideComponents = _traversalDomainService.Traverse(firstStep, traversalRepository);
        // The second traversal reuses the same repository object as the first, so both sides are
        // walked with the same ceiling candidates.
        var secondSideComponents = _traversalDomainService.Traverse(secondStep, traversalRepository);

        return new SeismicSystemComponentTraversalValueObject(
            firstSideComponents,
            secondSideComponents,
            hasCeilingCandidate);
    }

    /// <summary>
    /// Returns only traversal components whose id appears in placementScopeComponentIds. Requested
    /// ids the walk never reaches are dropped without error, and an empty request gives an empty
    /// list.
    /// </summary>
    public IReadOnlyList<SeismicSystemComponentEntity> GetPlacementScopeComponents(
        ElementIdValueObject selectedBusductId,
        IReadOnlyCollection<ElementIdValueObject> placementScopeComponentIds)
    {
        ArgumentNullException.ThrowIfNull(selectedBusductId);
        ArgumentNullException.ThrowIfNull(placementScopeComponentIds);

        var selectedBusductElementId = RevitTypeConverter.ToElementId(selectedBusductId);
        if (_document.GetElement(selectedBusductElementId) is not FamilyInstance selectedBusduct)
        {
            throw new InvalidOperationException("選択した要素が構成部材ではありません。");
        }

        var (firstConnector, secondConnector) = ResolvePrimaryAndSecondaryConnectors(selectedBusduct);

        // No ceilings are passed because only component order and membership matter here.
        var traversalRepository = new SystemComponent.SeismicSystemComponentTraversalRepository(
            _document,
            Array.Empty<CeilingValueObject>());
        var firstStep = traversalRepository.CreateStartStep(selectedBusduct, firstConnector);
        var secondStep = traversalRepository.CreateStartStep(selectedBusduct, secondConnector);

        var firstSideComponents = _traversalDomainService.Traverse(firstStep, traversalRepository);
        var secondSideComponents = _traversalDomainService.Traverse(secondStep, traversalRepository);

        // Collected into a set to remove duplicates and give constant-time lookup.
        var selectedIds = new HashSet<ElementIdValueObject>();
        foreach (var placementScopeComponentId in placementScopeComponentIds)
        {
            selectedIds.Add(placementScopeComponentId);
        }

        // For first side [A, B, C] and second side [A, D, E], the loop below visits C, B, A, D, E.
        // If the second list started with a different piece, Skip(1) would drop that piece.
        // seenIds discards any id already met.
        var seenIds = new HashSet<ElementIdValueObject>();
        var scopedComponents = new List<SeismicSystemComponentEntity>();

        // 始点側/終点側のトラバース結果を連結して順序を確定する。
        // 第1構成部材は重複しやすいため、一度だけ採用する。
        foreach (var component in firstSideComponents.Reverse().Concat(secondSideComponents.Skip(1)))
        {
            // seenIds keeps the first occurrence only, and the order comes from the traversal, not
            // from placementScopeComponentIds.
            if (seenIds.Add(component.ElementId) && selectedIds.Contains(component.ElementId))
            {
                scopedComponents.Add(component);
            }
        }

        return scopedComponents;
    }

    /// <summary>
    /// With exactly one valid connector, both tuple members are that connector. Otherwise the pair
    /// comes from ConnectorRepository by element id, so the valid-connector list only decides the
    /// single-connector case.
    /// </summary>
    private (Autodesk.Revit.DB.Connector FirstConnector, Autodesk.Revit.DB.Connector SecondConnector)
        ResolvePrimaryAndSecondaryConnectors(FamilyInstance familyInstance)
    {
        ArgumentNullException.ThrowIfNull(familyInstance);

        // A family instance without an MEP model or connector set is rejected here, before any
        // connector filtering.
        var connectorManager = familyInstance.MEPModel?.ConnectorManager;
        if (connectorManager?.Connectors == null)
        {
            throw new InvalidOperationException("構成部材のコネクタを取得できませんでした。");
        }

        var connectors = new List<Autodesk.Revit.DB.Connector>();
        // Only the connectors that GetValidConnectors keeps are counted, which may be fewer than
        // the manager holds.
        connectors.AddRange(ConnectorRepository.GetValidConnectors(familyInstance));

        // 接続が1か所だけのケースでは、主コネクタ探索を飛ばして末端として扱う。
        if (connectors.Count == 1)
        {
            var terminal = connectors[0];
            return (terminal, terminal);
        }

        try
        {
            var sourceElementId = RevitTypeConverter.ToElementIdValueObject(familyInstance.Id);
            // Zero valid connectors also reaches this lookup, since only a count of exactly one
            // returns early.
            var connectorPair = _connectorRepository.GetPrimaryAndSecondaryConnectors(sourceElementId);
            if (connectorPair == null)
            {
                throw new InvalidOperationException("構成部材の主コネクタまたは副コネクタを取得できませんでした。");
            }

            var firstConnector = _connectorRepository.GetRevitConnectorFromEntity(connectorPair.Value.primary);
            if (firstConnector == null)
            {
                throw new InvalidOperationException("主コネクタが見つかりませんでした。");
            }

            var secondConnector = _connectorRepository.GetRevitConnectorFromEntity(connectorPair.Value.secondary);
            if (secondConnector == null)
            {
                throw new InvalidOperationException("副コネクタが見つかりませんでした。");
            }

            return (firstConnector, secondConnector);
        }
        catch (InvalidOperationException invalidOperationException)
        {
            // Every InvalidOperationException raised in the try, including the three thrown just
            // above, is rethrown under one message with the original kept as the inner exception.
            // Other exception types pass through unwrapped.
            throw new InvalidOperationException("構成部材の主コネクタまたは副コネクタを取得できませんでした。", invalidOperationException);
        }
    }
}
