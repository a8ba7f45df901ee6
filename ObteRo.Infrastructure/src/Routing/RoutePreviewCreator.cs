/*
 * Builds a temporary route preview from the routing service's current source connector to a point
 * given in Revit coordinates. The service creates the joiner and busduct elements, and their ids
 * are gathered into one new Revit group. Callers get the group id together with the member ids.
 * When no source connector is set or nothing is created, callers get InvalidElementId and an empty
 * set, and the model is not changed.
 */
using Autodesk.Revit.DB;
using ObteRo.Application.Routing;
using ObteRo.Domain.Instance;
using ObteRo.Infrastructure.Face;
using ObteRo.Infrastructure.Geometry;

namespace ObteRo.Infrastructure.Routing;

public class RoutePreviewCreator
{
    private readonly Document _document;
    private readonly RoutingCoordinationApplicationService _routingService;

    public RoutePreviewCreator(
        Document document,
        RoutingCoordinationApplicationService routingService)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(routingService);

        _document = document;
        _routingService = routingService;
    }

    public PreviewGroupInfo CreatePreview(XYZ end)
    {
        var sourceConnector = _routingService.CurrentSourceConnector;
        if (sourceConnector is null)
        {
            // No route start has been chosen yet, so nothing is created and an empty preview is
            // returned.
            return new PreviewGroupInfo(ElementId.InvalidElementId, new HashSet<ElementId>());
        }

        PositionValueObject endPos = GeometryConverter.ToPositionValueObject(end);
        var (joiners, busducts) = _routingService.CreateRouteForPreview(
            sourceConnector,
            endPos);

        if (joiners.Count == 0 && busducts.Count == 0)
        {
            return new PreviewGroupInfo(ElementId.InvalidElementId, new HashSet<ElementId>());
        }

        // A set is used so that an id appearing more than once is added to the group only once.
        var elementIds = new HashSet<ElementId>();
        foreach (var id in joiners.Select(j => new ElementId(j.Id.Value)))
        {
            elementIds.Add(id);
        }

        foreach (var id in busducts.Select(b => new ElementId(b.Id.Value)))
        {
            elementIds.Add(id);
        }

        var group = CreateGroup(elementIds);
        return new PreviewGroupInfo(group, elementIds);
    }

    private ElementId CreateGroup(HashSet<ElementId> elementIds)
    {
        if (elementIds.Count == 0)
        {
            return ElementId.InvalidElementId;
        }

        List<ElementId> elementIdList = [.. elementIds];
        // NewGroup modifies the model, and no transaction is opened here, so the caller must
        // already have one open.
        var group = _document.Create.NewGroup(elementIdList);
        return group.Id;
    }
}
