using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Commands;
using ObteRo.Tests.TestSupport;
using Xunit;

namespace ObteRo.Tests.Commands;

[Collection("RevitHost")]
public class SplitRouteTests
{
    // A 10 ft run split every 1219.2 mm (4 ft) becomes 4 + 4 + 2 ft pieces chained by PJs; the
    // picked run is gone and only the two outer ends stay free.
    [Fact]
    public void SplitV2CutsThePickedBusductIntoJoinedPieces()
    {
        var doc = new Document();
        var uiapp = RevitModel.Host(doc);
        RevitModel.JoinerSymbol(doc);
        var busduct = RevitModel.Busduct(RevitModel.BusductSymbol(doc), XYZ.Zero, 10);
        uiapp.ActiveUIDocument.Selection.QueuedPicks.Enqueue(new Reference(busduct, new XYZ(1, 0, 0)));
        string message = "";

        var result = SplitRouteCommandExecutor.ExecuteV2(() => "1219.2", () => false, ref message);

        Assert.Equal(Result.Succeeded, result);
        Assert.Equal(new[] { "HD 0-4", "PJ 4-4", "HD 4-8", "PJ 8-8", "HD 8-10" }, RevitModel.Route(doc));
        Assert.Equal(2, RevitModel.FreeEnds(doc));
    }
}
