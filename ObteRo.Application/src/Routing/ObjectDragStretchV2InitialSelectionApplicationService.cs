/*
 * Builds the starting selection for object drag stretch V2 from a single picked busduct. A picker
 * supplies the start id, and the routing repository resolves it; if either yields nothing usable,
 * the result is an empty list. From the start duct the code walks upstream and then downstream
 * through the stretch repository. Each step adds the next connector and then the duct beyond it.
 * Both walks share one id set, so each component appears only once.
 */
using ObteRo.Domain.StretchRouting;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Routing;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Application.Routing;

/// <summary>
/// オブジェクトドラッグストレッチV2の初期選択対象を取得する。
/// </summary>
public sealed class ObjectDragStretchV2InitialSelectionApplicationService : IObjectDragStretchInitialSelectionSelector
{
    private readonly IObjectDragStretchV2StartComponentPicker _startComponentPicker;
    private readonly IRoutingComponentRepository _routingComponentRepository;
    private readonly IStretchComponentRepository _stretchComponentRepository;

    public ObjectDragStretchV2InitialSelectionApplicationService(
        IObjectDragStretchV2StartComponentPicker startComponentPicker,
        IRoutingComponentRepository routingComponentRepository,
        IStretchComponentRepository stretchComponentRepository)
    {
        // Any missing dependency fails here with ArgumentNullException, so the fields are never
        // null when SelectComponents runs.
        _startComponentPicker = startComponentPicker
            ?? throw new ArgumentNullException(nameof(startComponentPicker));
        _routingComponentRepository = routingComponentRepository
            ?? throw new ArgumentNullException(nameof(routingComponentRepository));
        _stretchComponentRepository = stretchComponentRepository
            ?? throw new ArgumentNullException(nameof(stretchComponentRepository));
    }

    public IReadOnlyList<IRoutingComponent> SelectComponents()
    {
        var startComponentId = _startComponentPicker.PickStartComponentId();
        if (startComponentId == null)
        {
            // No picked id gives an empty list, never null.
            return Array.Empty<IRoutingComponent>();
        }

        var startComponent = _routingComponentRepository.FindRoutingComponentRegardlessOfConnector(startComponentId);
        // The `is not` pattern also matches a null lookup result, so a missing component and a
        // non-busduct start both give an empty selection.
        if (startComponent is not RoutingBusductEntity startDuct)
        {
            return Array.Empty<IRoutingComponent>();
        }

        // The result order is the start duct, then the upstream finds in walk order, then the
        // downstream finds. Seeding addedIds stops either walk from adding the start again.
        var selectedComponents = new List<IRoutingComponent> { startDuct };
        var addedIds = new HashSet<long> { startDuct.Id.Value };
        // Because addedIds is shared, a component reachable from both sides keeps its upstream
        // position. For example, start D1 with upstream C1 then D2 gives [D1, C1, D2,
        // ...downstream].
        AddDirectionComponents(selectedComponents, addedIds, startDuct, isUpstream: true);
        AddDirectionComponents(selectedComponents, addedIds, startDuct, isUpstream: false);
        return selectedComponents;
    }

    private void AddDirectionComponents(
        List<IRoutingComponent> selectedComponents,
        HashSet<long> addedIds,
        RoutingBusductEntity startDuct,
        bool isUpstream)
    {
        var sourceDuct = startDuct;
        // This set is separate for each direction and seeded with the start, so a loop that leads
        // back to a visited duct ends the walk.
        var visitedDuctIds = new HashSet<long> { startDuct.Id.Value };

        while (true)
        {
            var connectedComponent = _stretchComponentRepository.GetFirstConnectedComponent(sourceDuct, isUpstream);
            if (connectedComponent == null)
            {
                return;
            }

            // The explicit cast throws InvalidCastException if the repository returns a connector
            // that is not an IRoutingComponent.
            IRoutingComponent connectedRoutingComponent = (IRoutingComponent)connectedComponent;
            // The connector is added before the continuation check, so a connector that stops the
            // walk is still selected.
            AddIfAbsent(selectedComponents, addedIds, connectedRoutingComponent);

            if (!connectedRoutingComponent.CanContinueObjectDragStretchV2AcrossConnector())
            {
                return;
            }

            RoutingBusductEntity? nextDuct = GetConnectedDuct(connectedComponent, isUpstream);
            if (nextDuct == null)
            {
                return;
            }

            // HashSet.Add returns false for a duct already seen on this side, which ends the loop
            // instead of cycling forever.
            if (!visitedDuctIds.Add(nextDuct.Id.Value))
            {
                return;
            }

            // Unlike a blocking connector, a duct that refuses continuation is not added to the
            // selection.
            if (!((IRoutingComponent)nextDuct).CanContinueObjectDragStretchV2AcrossDuct())
            {
                return;
            }

            AddIfAbsent(selectedComponents, addedIds, nextDuct);
            sourceDuct = nextDuct;
        }
    }

    private RoutingBusductEntity? GetConnectedDuct(
        ConnectorComponentEntityBase component,
        bool isUpstream)
    {
        // Kept as a wrapper so the walk reads the adjacent-duct lookup in one place.
        return _stretchComponentRepository.GetAdjacentDuct(component, isUpstream);
    }

    private static void AddIfAbsent(
        List<IRoutingComponent> selectedComponents,
        HashSet<long> addedIds,
        IRoutingComponent component)
    {
        // The set and the list change together: an id already present leaves the list untouched.
        if (!addedIds.Add(component.Id.Value))
        {
            return;
        }

        selectedComponents.Add(component);
    }
}
