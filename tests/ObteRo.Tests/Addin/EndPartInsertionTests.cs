/*
 * Checks that the two related-element parameters read from a busduct run end up on a joiner part,
 * using the stub document and the RevitModel helpers.
 */
using Autodesk.Revit.DB;
using ObteRo.Tests.TestSupport;
using Xunit;

namespace ObteRo.Tests.Addin;

public class EndPartInsertionTests
{
    // End-part insertion reads the picked run's two related ids and writes them to the part it
    // places, as InsertImageHandler does.
    [Fact]
    public void RelatedIdsReachTheInsertedPart()
    {
        var doc = new Document();
        var run = RevitModel.Busduct(RevitModel.BusductSymbol(doc), XYZ.Zero, 10);
        var part = new FamilyInstance(RevitModel.JoinerSymbol(doc), Transform.Identity);
        // The part starts with -1 in both parameters, so the asserts pass only if its values were
        // overwritten from the run.
        foreach (var (element, board, raceway) in new[] { (run, 777, 888), (part, -1, -1) })
        {
            element.AddParameter("board", new ElementId(board), null, BuiltInParameter.RBS_CABLETRAY_RELATED_BOARD_TRANSITION_PARAM);
            element.AddParameter("raceway", new ElementId(raceway), null, BuiltInParameter.RBS_CABLETRAY_RELATED_RACEWAY_TRANSITION_PARAM);
        }
        var bd = new BD();
        // The parameter writes happen inside a started transaction, as Revit requires for model
        // changes. It is never committed and is disposed when the test returns.
        using var transaction = new Transaction(doc, "insert");
        transaction.Start();

        bd.BDsetparam(part, bd.BDgetparam(run));

        Assert.Equal(777, part.get_Parameter(BuiltInParameter.RBS_CABLETRAY_RELATED_BOARD_TRANSITION_PARAM).AsElementId().Value);
        Assert.Equal(888, part.get_Parameter(BuiltInParameter.RBS_CABLETRAY_RELATED_RACEWAY_TRANSITION_PARAM).AsElementId().Value);
    }
}
