using Autodesk.Revit.DB;
using ObteRo.Application.Routing;
using ObteRo.Domain.Routing;
using ObteRo.Tests.TestSupport;
using Xunit;

namespace ObteRo.Tests.Commands;

[Collection("RevitHost")]
public class FillRouteTests
{
    // FillRouteV2Command's steps on its service, wired as FillRouteV2Command.CreateService does
    // (the command itself also drives the WPF pane, so it is not run here), each in its own
    // transaction as there, with route allocation on (the pane default): the gap between the
    // picked ends of two runs in line is filled and joined at both ends.
    [Fact]
    public void FillJoinsThePickedEndsOfTwoRuns()
    {
        var doc = new Document();
        var uiapp = RevitModel.Host(doc);
        RevitModel.JoinerSymbol(doc);
        var symbol = RevitModel.BusductSymbol(doc);
        var first = RevitModel.Busduct(symbol, XYZ.Zero, 10);
        var second = RevitModel.Busduct(symbol, new XYZ(20, 0, 0), 10);
        uiapp.ActiveUIDocument.Selection.QueuedPicks.Enqueue(new Reference(first, new XYZ(9.5, 0, 0)));
        uiapp.ActiveUIDocument.Selection.QueuedPicks.Enqueue(new Reference(second, new XYZ(20.5, 0, 0)));
        var (coordination, routing, _) = RouteServiceGraph.Build(doc, uiapp.ActiveUIDocument);
        var service = new FillRouteApplicationService(coordination, routing);

        var start = InTransaction(doc, service.SelectRoutingComponent);
        var end = InTransaction(doc, service.SelectRoutingComponent);
        Assert.Equal((true, null), service.ValidateComponentsMatch(start, end));
        var fillType = service.DetermineFillType(start, end);
        Assert.Equal(FillTypeEnum.NoBend, fillType);
        Assert.True(InTransaction(doc, () => service.ExecuteFill(fillType, start, end, true)));
        InTransaction(doc, () => { service.ConnectComponents(end); return 0; });

        Assert.Equal(new[] { "HD 0-10", "HD 20-30", "PJ 10-10", "HD 10-18.858", "PJ 18.858-18.858", "HD 18.858-20", "PJ 20-20" }, RevitModel.Route(doc));
        Assert.Equal(2, RevitModel.FreeEnds(doc));
    }

    private static T InTransaction<T>(Document doc, Func<T> step)
    {
        using var transaction = new Transaction(doc, "step");
        transaction.Start();
        var result = step();
        transaction.Commit();
        return result;
    }
}
