/*
 * Builds the routing object graph that the route tests give their services and returns the
 * coordination service, the routing component repository and the joiner repository as one tuple.
 * Every repository is built over the same ComponentShapeReader and the same ConnectorRepository
 * for the given document, so they all read shapes and connectors through those two instances. The
 * application services are layered on the repositories, and the coordination service comes last
 * because it takes most of them. Callers that need only part of the tuple discard the rest.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Routing;
using ObteRo.Application.Unit;
using ObteRo.Infrastructure.Busduct;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Joiner;
using ObteRo.Infrastructure.Routing;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Infrastructure.UncategorizedComponent;
using ObteRo.Infrastructure.Unit;
using ObteRo.Services.Routing.Settings;

namespace ObteRo.Tests.Commands;

/// <summary>
/// The routing graph that CircuitLayoutV2View, CreateRouteV2ForGuideLineView,
/// CreateRouteV2ForSurfaceView and FillRouteV2Command each build alike: one connector repository and shape reader shared by every
/// repository, the coordination service with the BusductModelInfo.json length rule.
/// </summary>
internal static class RouteServiceGraph
{
    public static (RoutingCoordinationApplicationService Coordination, RoutingComponentRepository Routing, JoinerRepository Joiners) Build(Document doc, UIDocument uidoc)
    {
        // Created first because the joiner, duct and unit repositories and the routing repository
        // all take this one reader.
        var shapes = new ComponentShapeReader(doc);
        var connectors = new ConnectorRepository(doc);
        var joiners = new JoinerRepository(doc, shapes, connectors);
        var ducts = new DuctRepository(doc, shapes, connectors);
        var units = new UnitRepository(doc, shapes, connectors);
        // The routing repository is the only one that takes the UIDocument; it also gathers the
        // duct, joiner and unit repositories built above.
        var routing = new RoutingComponentRepository(uidoc, connectors, new ComponentModelReader(doc), new ComponentTypeReader(doc),
            shapes, ducts, joiners, units, new UncategorizedComponentRepository(doc));
        var connectorComponents = new ConnectorComponentApplicationService(joiners, units);
        var busducts = new BusductApplicationService(ducts);
        var conversion = new UnitConversionApplicationService(connectorComponents, busducts, connectors);
        var hdStart = new ShvHdStartUnitConversionApplicationService(connectorComponents, busducts, connectors);
        // BusductHdLengthRuleResolver is assigned in the object initializer as a method group on a
        // new BusductModelInfoJsonStore, so it is in place before the tuple is returned.
        var coordination = new RoutingCoordinationApplicationService(connectorComponents, busducts, connectors, routing, conversion, hdStart,
            new ShvElbowRouteApplicationService(connectorComponents, busducts, conversion, connectors, hdStart))
        {
            BusductHdLengthRuleResolver = new BusductModelInfoJsonStore().GetRule
        };
        return (coordination, routing, joiners);
    }
}
