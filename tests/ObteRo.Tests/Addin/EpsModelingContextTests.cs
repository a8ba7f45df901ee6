/*
 * Feeds hand-built riser tables into EpsAutoModelingModelingContextBuilder and checks the requests
 * it derives: floor heights, the busduct run with its end heights and end parts, shaft spans,
 * branch boxes, support steel and brackets. Each table is a list of rows ordered top floor first,
 * with cells keyed by the column names in Columns. The Row helper fills one cell per row. Expected
 * values are written as the sums they come from, so a changed offset shows up as one term.
 */
using ObteRo.Models.EPSAutoModeling;
using ObteRo.Services.EPSAutoModeling;
using Xunit;
using Marker = ObteRo.Models.EPSAutoModeling.EPSAutoModelingFloorBottomMarkerKind;

namespace ObteRo.Tests.Addin;

public class EpsModelingContextTests
{
    /// <summary>
    /// Column order gives the index seen in the requests: A is 0 and B is 1. The bracket for column
    /// B's marker shows this, with system index 1.
    /// </summary>
    private static readonly List<EPSAutoModelingColumnModel> Columns =
    [
        new() { KeyName = "A", Name = "系統1", BusductType = "EBD", RatedCurrent = "1000", WiringPattern = "3φ3W" },
        new() { KeyName = "B", Name = "系統2", BusductType = "EBD", RatedCurrent = "800", WiringPattern = "3φ3W" },
    ];

    // A riser from 3F (D end) down to a bottom cable feed-in (FEJD) on 1F, floors 4000 apart,
    // with two branches on 2F and support markers in both columns of 2F. An unlabelled row
    // belongs to the floor labelled below it.
    [Fact]
    public void RiserTableBecomesPlacementRequests()
    {
        var rows = new List<EPSAutoModelingRowModel>
        {
            Row("3F", ("A", "D", true, false)),
            Row("", ("A", "", false, false)),
            Row("2F", ("A", "", false, false)),
            Row("1F", ("A", "FEJD", false, true)),
            new() { IsFooterRow = true },
        };
        rows[1].SetDetailValues("A", EPSAutoModelingFeederType.BranchNormal, "225AF", "80", "", "");
        rows[2].SetDetailValues("A", EPSAutoModelingFeederType.BranchReverse, "400AF", "70", "", "");
        rows[2].Cells["A"].FloorBottomMarkerKind = Marker.FixedSupportMaterial;
        rows[2].Cells["B"] = new EPSAutoModelingCellModel { FloorBottomMarkerKind = Marker.MidSupportMaterial };
        rows[3].SetDetailValues("A", EPSAutoModelingFeederType.BottomEntryLower, "", "", "0.9", " CV 200sq ");

        var context = new EpsAutoModelingModelingContextBuilder().BuildModelingContext("EPS-1", 300, rows, Columns);

        // Neither the footer row nor the unlabelled row adds a floor. Only the three labelled
        // floors get a height, stacking 4000 each from 1F up.
        Assert.Equal(new Dictionary<string, double> { ["1F"] = 0, ["2F"] = 4000, ["3F"] = 8000 }, context.FloorZMmByFloor);
        // The bottom is 3300: 2F at 4000, less its 200 slab, less 500 for the FEJD end. The top is
        // 1000 above 3F, since no branch sits on 3F. The cable text comes out trimmed, and the 0.9
        // from 1F appears twice.
        Assert.Equal(new EpsAutoModelingBusDuctPlacementRequest("A", 0, "系統1", "EBD", "1000", "3φ3W", 4000 - 200 - 500, 8000 + 1000,
            EpsAutoModelingBusDuctEndPartKind.Fejd, EpsAutoModelingBusDuctEndPartKind.Ded, "CV 200sq", "", "0.9", "0.9"), Assert.Single(context.BusDuctPlacementRequests));
        Assert.Equal([new("1F", "2F", 0), new("2F", "3F", 0)], context.ShaftSpanRequests);
        // Branch boxes are numbered 1 and 2 in row order on 2F. The AF text becomes 225 and 400,
        // and only the BranchReverse feeder gives true.
        Assert.Equal(
            [new("2F", 0, "系統1", "EBD", 1, 225, "80", false), new("2F", 0, "系統1", "EBD", 2, 400, "70", true)],
            context.BranchBoxPlacementRequests);
        Assert.Equal(new EpsAutoModelingSupportPlacementRequest("2F", EpsAutoModelingSupportSteelType.Mixed, 0, 1, 2), Assert.Single(context.SupportPlacementRequests));
        Assert.Equal([(0, Marker.FixedSupportMaterial, 0), (1, Marker.MidSupportMaterial, 1)],
            context.FloorSupportBracketPlacementRequests.Select(b => (b.ColumnIndex, b.MarkerKind, b.SystemIndex)));
    }

    // A D top end sits 1000 above its floor, 2000 with one branch on that floor; with more
    // branches they stack 1000 apart (1175 when any branch in the table is 400 AF or more).
    [Theory]
    [InlineData(0, "225AF", 1000)]
    [InlineData(1, "225AF", 2000)]
    [InlineData(3, "225AF", 3500)]
    [InlineData(3, "400AF", 3850)]
    public void TopEndRisesWithTheBranchesOnItsFloor(int branches, string lastAf, double expectedAboveFloor)
    {
        // Math.Max keeps one 3F row when there are no branches, so the D start marker still has a
        // row; only the first row carries it.
        var rows = Enumerable.Range(0, Math.Max(branches, 1)).Select(i => Row("3F", ("A", i == 0 ? "D" : "", i == 0, false))).ToList();
        for (var i = 0; i < branches; i++)
            rows[i].SetDetailValues("A", EPSAutoModelingFeederType.BranchNormal, i == branches - 1 ? lastAf : "225AF", "80", "", "");
        rows.Add(Row("1F", ("A", "D", false, true)));

        var context = new EpsAutoModelingModelingContextBuilder().BuildModelingContext("EPS-1", 300, rows, Columns);

        var request = Assert.Single(context.BusDuctPlacementRequests);
        // 3F sits at 4000 here, because 1F at 0 is the only floor below it. The three-branch cases
        // fit a start of 1500 plus one step per extra branch: 1500 + 2 × 1000 = 3500, and 1500 + 2
        // × 1175 = 3850.
        Assert.Equal(4000 + expectedAboveFloor, request.ZTopMm);
        Assert.Equal(50, request.ZBottomMm);
    }

    // One support steel per floor: fixed or spring alone give FixedSp, mid alone Mid, both
    // Mixed; two markers on one slot keep the stronger (spring, fixed, mid).
    [Theory]
    [InlineData(Marker.FixedSupportMaterial, Marker.None, EpsAutoModelingSupportSteelType.FixedSp, Marker.FixedSupportMaterial)]
    [InlineData(Marker.MidSupportMaterial, Marker.None, EpsAutoModelingSupportSteelType.Mid, Marker.MidSupportMaterial)]
    [InlineData(Marker.FixedSupportMaterial, Marker.SpringSupportMaterial, EpsAutoModelingSupportSteelType.FixedSp, Marker.SpringSupportMaterial)]
    [InlineData(Marker.MidSupportMaterial, Marker.FixedSupportMaterial, EpsAutoModelingSupportSteelType.Mixed, Marker.FixedSupportMaterial)]
    public void SupportSteelAndBracketFollowTheMarkers(Marker first, Marker second, EpsAutoModelingSupportSteelType steel, Marker bracket)
    {
        // The unlabelled first row belongs to 2F below it, so both markers land on column A of
        // that floor.
        var rows = new List<EPSAutoModelingRowModel> { Row("", ("A", "", true, false)), Row("2F", ("A", "", false, true)) };
        rows[0].Cells["A"].FloorBottomMarkerKind = first;
        rows[1].Cells["A"].FloorBottomMarkerKind = second;

        var context = new EpsAutoModelingModelingContextBuilder().BuildModelingContext("EPS-1", 300, rows, Columns);

        Assert.Equal(steel, Assert.Single(context.SupportPlacementRequests).SupportSteelType);
        var placed = Assert.Single(context.FloorSupportBracketPlacementRequests);
        Assert.Equal((bracket, steel), (placed.MarkerKind, placed.SupportSteelType));
    }

    /// <summary>
    /// Unlabelled rows get NaN for floor height and slab thickness, while labelled rows get 4000
    /// and 200.
    /// </summary>
    private static EPSAutoModelingRowModel Row(string floor, (string Key, string Marker, bool IsStart, bool IsEnd) cell)
    {
        var row = new EPSAutoModelingRowModel { Floor = floor, FloorHeightMm = floor == "" ? double.NaN : 4000, SlabThicknessMm = floor == "" ? double.NaN : 200 };
        row.Cells[cell.Key] = new EPSAutoModelingCellModel { IsInRange = true, MarkerText = cell.Marker, IsStart = cell.IsStart, IsEnd = cell.IsEnd };
        return row;
    }
}
