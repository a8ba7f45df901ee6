using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Commands;
using ObteRo.Tests.TestSupport;
using Xunit;

namespace ObteRo.Tests.Commands;

[Collection("RevitHost")]
public class JointRouteTests
{
    // The command body behind its rank gate: the picked PJ and the two runs it joins become one
    // run, which stays connected to the PJ beyond; the next pick (Esc) ends the command.
    [Fact]
    public void JointMergesTheRunsAtThePickedJoiner()
    {
        var doc = new Document();
        var uiapp = RevitModel.Host(doc);
        var pj = RevitModel.JoinerSymbol(doc);
        var hd = RevitModel.BusductSymbol(doc);
        var picked = new FamilyInstance(pj, Transform.CreateTranslation(new XYZ(10, 0, 0)));
        RevitModel.Chain(RevitModel.Busduct(hd, XYZ.Zero, 10), picked, RevitModel.Busduct(hd, new XYZ(10, 0, 0), 10),
            new FamilyInstance(pj, Transform.CreateTranslation(new XYZ(20, 0, 0))), RevitModel.Busduct(hd, new XYZ(20, 0, 0), 10));
        uiapp.ActiveUIDocument.Selection.QueuedPicks.Enqueue(new Reference(picked));

        var result = new JointRouteV2Behind().Run(new ExternalCommandData(uiapp));

        Assert.Equal((Result.Succeeded, ""), result);
        Assert.Empty(TaskDialog.Shown);
        Assert.Equal(new[] { "PJ 20-20", "HD 20-30", "HD 0-20" }, RevitModel.Route(doc));
        Assert.Equal(2, RevitModel.FreeEnds(doc));
    }

    private sealed class JointRouteV2Behind : JointRouteV2Command
    {
        public (Result, string) Run(ExternalCommandData commandData)
        {
            string message = "";
            return (ExecuteAuthorized(commandData, ref message, new ElementSet()), message);
        }
    }
}
