/*
 * Drives the surface route preview over one document. A routing service wired from concrete
 * repositories plans the parts, RoutePreviewCreator turns each plan into a preview group, and
 * RoutePreviewSelector returns the candidate whose group is picked. Picks come from the
 * UIDocument's queued picks. The test therefore enqueues the start end first and the chosen group
 * from inside the preview callback. The element count and the modifiable flag checked at the end
 * show that previews leave nothing behind.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Routing;
using ObteRo.Application.Unit;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Infrastructure.Busduct;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Face;
using ObteRo.Infrastructure.Joiner;
using ObteRo.Infrastructure.Routing;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Infrastructure.UncategorizedComponent;
using ObteRo.Infrastructure.Unit;
using ObteRo.Services.Routing.Settings;
using ObteRo.Tests.TestSupport;
using Xunit;

namespace ObteRo.Tests.Infrastructure;

/// <summary>
/// The surface route job's preview, joined as CreateRouteV2ForSurfaceView joins it: the user picks
/// the free end of a run, RoutePreviewSelector shows the short and the long candidate as preview
/// groups made by RoutePreviewCreator, and the user clicks one of them.
/// </summary>
[Collection("RevitHost")]
public class RoutePreviewTests
{
    [Fact]
    public void PreviewGroupsThePlannedPartsAndThePickedGroupGivesItsCandidate()
    {
        // Loads the add-in assembly before anything reads its embedded files.
        _ = typeof(ObteRo.AddinInitializer).Assembly;
        var document = new Document();
        var uiDocument = new UIDocument(document);
        // A PJ joiner type must exist for a planned run that needs a joint.
        RevitModel.JoinerSymbol(document);
        // The starting run spans x 0 to 5, so its free end is at (5,0,0).
        var start = RevitModel.Busduct(RevitModel.BusductSymbol(document), XYZ.Zero, 5);
        var (routing, components) = Routing(uiDocument);
        var creator = new RoutePreviewCreator(document, routing);
        var previews = new List<PreviewGroupInfo>();
        // Every candidate the selector shows goes through the creator, and each resulting group is
        // recorded in order.
        var selector = new RoutePreviewSelector(uiDocument, end =>
        {
            var preview = creator.CreatePreview(end);
            previews.Add(preview);
            // The user clicks the second (long) preview once it is shown.
            if (previews.Count == 2) uiDocument.Selection.QueuedPicks.Enqueue(new Reference(document.GetElement(preview.GroupId)));
            return preview;
        });
        // Counted after setup, so the last assertion compares against the model with its families
        // and start run only.
        var elementCount = new FilteredElementCollector(document).Count();

        // Before any routing component is registered, a preview yields no group and
        // InvalidElementId.
        Assert.Equal(ElementId.InvalidElementId, creator.CreatePreview(new XYZ(20, 0, 0)).GroupId);

        // Queued before SelectRoutingComponent runs, because that call takes its pick from this
        // queue.
        uiDocument.Selection.QueuedPicks.Enqueue(new Reference(start, new XYZ(5, 0, 0)));
        routing.RegisterSelectedComponent(components.SelectRoutingComponent()!);
        // From the free end at x 5 the candidates at x 20 and x 12 mean runs of 15 ft and 7 ft.
        var chosen = selector.SelectFromPreview(new PositionValueObject(5, 0, 0),
            new OffsetCandidatesValueObject(new PositionValueObject(20, 0, 0), new PositionValueObject(12, 0, 0)));

        Assert.Equal(new PositionValueObject(20, 0, 0), chosen);
        // A 7 ft run fits one busduct; 15 ft is split at the 3000 mm maximum and joined by a PJ.
        Assert.Equal(new[] { 2, 4 }, previews.Select(p => p.ElementIds.Count));
        // Equal counts show that no preview group or part stayed in the document after the choice.
        Assert.Equal(elementCount, new FilteredElementCollector(document).Count());
        // No transaction is left open once the selection returns.
        Assert.False(document.IsModifiable);
    }

    /// <summary>
    /// Builds the routing coordination service from concrete repositories over the same document,
    /// so planning reads the connectors and families the test made. The component repository is
    /// returned too because it performs the start pick.
    /// </summary>
    private static (RoutingCoordinationApplicationService, RoutingComponentRepository) Routing(UIDocument uiDocument)
    {
        var document = uiDocument.Document;
        var connectors = new ConnectorRepository(document);
        var shapeReader = new ComponentShapeReader(document);
        var ducts = new DuctRepository(document, shapeReader, connectors);
        var joiners = new JoinerRepository(document, shapeReader, connectors);
        var units = new UnitRepository(document, shapeReader, connectors);
        var components = new RoutingComponentRepository(uiDocument, connectors, new ComponentModelReader(document),
            new ComponentTypeReader(document), shapeReader, ducts, joiners, units, new UncategorizedComponentRepository(document));
        var connectorComponents = new ConnectorComponentApplicationService(joiners, units);
        var busducts = new BusductApplicationService(ducts);
        var unitConversion = new UnitConversionApplicationService(connectorComponents, busducts, connectors);
        var shvHdStart = new ShvHdStartUnitConversionApplicationService(connectorComponents, busducts, connectors);
        var shvElbow = new ShvElbowRouteApplicationService(connectorComponents, busducts, unitConversion, connectors, shvHdStart);
        var routing = new RoutingCoordinationApplicationService(
            connectorComponents, busducts, connectors, components, unitConversion, shvHdStart, shvElbow)
        {
            BusductHdLengthRuleResolver = new BusductModelInfoJsonStore().GetRule,
        };
        return (routing, components);
    }
}
