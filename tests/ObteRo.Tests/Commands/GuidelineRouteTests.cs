using Autodesk.Revit.DB;
using ObteRo.Application.Routing;
using ObteRo.Infrastructure.Guideline;
using ObteRo.Infrastructure.UnitOfWork;
using ObteRo.Services.Routing.Settings;
using ObteRo.Tests.TestSupport;
using ObteRo.Utils;
using Xunit;

namespace ObteRo.Tests.Commands;

[Collection("RevitHost")]
public class GuidelineRouteTests
{
    // The guide-line pane's service, wired as CreateRouteV2ForGuideLineView does, in length mode
    // with the pane's default length (4000 mm = 13.123 ft): from the picked end of a run the route
    // turns onto the guide line picked (+Y, one of those drawn at that end), and the guide lines
    // are gone when the user ends.
    [Fact]
    public void GuidelineRouteFollowsThePickedGuideline()
    {
        var doc = new Document();
        var uiapp = RevitModel.Host(doc);
        RevitModel.JoinerSymbol(doc);
        RevitModel.JoinerSymbol(doc, "VLJ", XYZ.BasisY);
        var start = RevitModel.Busduct(RevitModel.BusductSymbol(doc), XYZ.Zero, 10);
        var click = new XYZ(10, 3, 0);
        uiapp.ActiveUIDocument.Selection.QueuedPicks.Enqueue(new Reference(start, new XYZ(9.5, 0, 0)));
        uiapp.ActiveUIDocument.Selection.LaterPicks.Enqueue(d => new Reference(RevitModel.ElementAt<DirectShape>(d, click), click));

        double lengthMm = new RouteLengthSettingsIniLoader().Get().DefaultCreateRouteLengthMm;
        CreateService().Execute(() => false, () => lengthMm, () => true);

        Assert.Equal(new[] { "HD 0,0-10,0", "VLJ 10,0-10,0", "HD 10,0-10,9.843", "PJ 10,9.843-10,9.843", "HD 10,9.843-10,13.123" },
            RevitModel.PlanRoute(doc));
        Assert.Equal(2, RevitModel.FreeEnds(doc));
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(DirectShape)));
    }

    private static GuidelineCreateRouteApplicationService CreateService()
    {
        var (coordination, routing, _) = RouteServiceGraph.Build(RevitApi.Doc, RevitApi.Uidoc);
        var guideModePort = new CreateRouteGuidelineGuideModePort(RevitApi.Doc);
        return new GuidelineCreateRouteApplicationService(new RevitUnitOfWork(RevitApi.Doc), guideModePort, guideModePort,
            new SelectRoutingComponentApplicationService(routing), new CreateRouteGuidelinePointSelector(RevitApi.Uidoc), coordination);
    }
}
