/*
 * Runs the preview's confirm step end to end on the stub document. Levels and two family symbols
 * are set up, the context builder turns a three-floor table into one busduct request, and
 * BusDuctRiserFactory places it inside a committed transaction. The asserts then read back every
 * placed FamilyInstance.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.EPSAutoModeling;
using ObteRo.Services.EPSAutoModeling;
using ObteRo.Tests.TestSupport;
using Xunit;

namespace ObteRo.Tests.Addin;

public class EpsRiserModelingTests
{
    // The confirm step of the EPS preview: a riser from 1F to 3F (floors 4000 apart) is cut
    // into busduct pieces along Z at the picked centre, joined by PJs.
    [Fact]
    public void RiserIsPlacedAsJoinedBusductsFromTheTable()
    {
        var document = new Document();
        foreach (var (name, mm) in new[] { ("1F", 0.0), ("2F", 4000.0), ("3F", 8000.0) })
            _ = new Level(document, name, mm / 304.8);
        foreach (var symbol in new[] { RevitModel.BusductSymbol(document, "EBD_HD"), RevitModel.JoinerSymbol(document, "EBD_PJ") })
        {
            symbol.Name = "600V 3φ3W 1000A 200x150";
            // Both symbols get the instance parameters read back below, so every placed duct and
            // joiner carries them.
            symbol.AddInstanceParameter("系統No", "");
            symbol.AddInstanceParameter("力率", "");
            symbol.AddInstanceParameter("系統端点", 0);
        }
        var rows = new List<EPSAutoModelingRowModel> { Row("3F", true, false), Row("2F", false, false), Row("1F", false, true) };
        var columns = new List<EPSAutoModelingColumnModel> { new() { KeyName = "A", Name = "系統1", BusductType = "EBD", RatedCurrent = "1000", WiringPattern = "3φ3W" } };
        var context = new EpsAutoModelingModelingContextBuilder().BuildModelingContext("EPS-1", 300, rows, columns);
        var request = Assert.Single(context.BusDuctPlacementRequests);
        var warnings = new List<string>();

        using (var transaction = new Transaction(document, "EPS"))
        {
            transaction.Start();
            new BusDuctRiserFactory(document).PlaceBusDucts(context, new XYZ(10, 20, 0), 0, warnings);
            transaction.Commit();
        }

        Assert.Empty(warnings);
        var parts = new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
        var ducts = parts.Where(p => p.Symbol.FamilyName == "EBD_HD").Select(RevitModel.Ends).ToList();
        Assert.All(ducts.SelectMany(e => e), end => Assert.True(end.X == 10 && Math.Abs(end.Y - 20) < 1e-9));
        // The piece lengths, in feet, add up to the request's span converted from mm, to six
        // decimal places.
        Assert.Equal((request.ZTopMm - request.ZBottomMm) / 304.8, ducts.Sum(e => Math.Abs(e[1].Z - e[0].Z)), 6);
        // There is one joiner per pair of neighbouring pieces. Only the run's two outer ends stay
        // unconnected, and exactly two parts have 系統端点 set to 1.
        Assert.Equal(ducts.Count - 1, parts.Count(p => p.Symbol.FamilyName == "EBD_PJ"));
        Assert.Equal(2, RevitModel.FreeEnds(document));
        Assert.All(parts, p => Assert.Equal("系統1", p.LookupParameter("系統No").AsString()));
        Assert.Equal(2, parts.Count(p => p.LookupParameter("系統端点").AsInteger() == 1));
    }

    private static EPSAutoModelingRowModel Row(string floor, bool isStart, bool isEnd)
    {
        var row = new EPSAutoModelingRowModel { Floor = floor, FloorHeightMm = 4000, SlabThicknessMm = 200 };
        row.Cells["A"] = new EPSAutoModelingCellModel { IsInRange = true, MarkerText = "", IsStart = isStart, IsEnd = isEnd };
        return row;
    }
}
