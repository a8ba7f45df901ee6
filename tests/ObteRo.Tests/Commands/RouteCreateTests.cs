using Autodesk.Revit.DB;
using ObteRo.Application.Routing;
using ObteRo.Infrastructure.Face;
using ObteRo.Infrastructure.Guideline;
using ObteRo.Infrastructure.UnitOfWork;
using ObteRo.Services.Routing.Settings;
using ObteRo.Tests.TestSupport;
using ObteRo.Utils;
using Xunit;

namespace ObteRo.Tests.Commands;

[Collection("RevitHost")]
public class RouteCreateTests
{
    // The surface pane's service, wired as CreateRouteV2ForSurfaceView does, in offset mode with the
    // pane's default length from RouteLengthSettings.ini (4000 mm = 13.123 ft): from the picked end
    // of a run a PJ starts the new route, which stops that far short of the picked grid at x = 30.
    [Fact]
    public void SurfaceRouteRunsFromThePickedEndToThePickedGrid()
    {
        var doc = new Document();
        var uiapp = RevitModel.Host(doc);
        RevitModel.JoinerSymbol(doc);
        var start = RevitModel.Busduct(RevitModel.BusductSymbol(doc), XYZ.Zero, 10);
        var grid = new Grid(doc, "X2", Line.CreateBound(new XYZ(30, -10, 0), new XYZ(30, 10, 0)));
        uiapp.ActiveUIDocument.Selection.QueuedPicks.Enqueue(new Reference(start, new XYZ(9.5, 0, 0)));
        uiapp.ActiveUIDocument.Selection.QueuedPicks.Enqueue(new Reference(grid, new XYZ(30, 0, 0)));

        double lengthMm = new RouteLengthSettingsIniLoader().Get().DefaultCreateRouteLengthMm;
        SurfaceService().Execute(() => false, () => lengthMm, () => true);

        Assert.Equal(new[] { "HD 0-10", "PJ 10-10", "HD 10-16.877" }, RevitModel.Route(doc));
        Assert.Equal(2, RevitModel.FreeEnds(doc));
    }

    private static SurfaceCreateRouteApplicationService SurfaceService()
    {
        var doc = RevitApi.Doc;
        var (coordination, routing, _) = RouteServiceGraph.Build(doc, RevitApi.Uidoc);
        return new SurfaceCreateRouteApplicationService(new RevitUnitOfWork(doc), new SurfaceCreateRouteGuidelinePort(doc),
            new SelectRoutingComponentApplicationService(routing), new ReferencePlaneSelector(RevitApi.Uidoc), coordination);
    }
}
