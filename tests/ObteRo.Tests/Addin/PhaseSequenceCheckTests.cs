using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Models.PhaseSequence;
using ObteRo.Tests.TestSupport;
using Xunit;

namespace ObteRo.Tests.Addin;

[Collection("RevitHost")]
public class PhaseSequenceCheckTests
{
    // Picking a run draws its red and blue bars; picking a bar swaps the two colours for all
    // bars; Esc ends the check and removes every bar it drew, and nothing else.
    [Fact]
    public void CheckDrawsSwapsAndClearsThePhaseBars()
    {
        var document = new Document();
        var uiapp = RevitModel.Host(document);
        var duct = RevitModel.Busduct(RevitModel.BusductSymbol(document), XYZ.Zero, 2);
        DirectShape unrelated;
        using (var transaction = new Transaction(document, "shape"))
        {
            transaction.Start();
            unrelated = DirectShape.CreateElement(document, new ElementId(BuiltInCategory.OST_GenericModel));
            transaction.Commit();
        }
        var picks = uiapp.ActiveUIDocument.Selection.QueuedPicks;
        picks.Enqueue(new Reference(duct, XYZ.Zero));
        picks.Enqueue(new Reference(unrelated));

        new PhaseSequenceCheck().Execute();

        Assert.Empty(TaskDialog.Shown);
        var materials = new FilteredElementCollector(document).OfClass(typeof(Material)).Cast<Material>().ToDictionary(m => m.Name);
        Assert.Equal((0, 0, 255), Rgb(materials["PhaseSequenceMat1"].Color));
        Assert.Equal((255, 0, 0), Rgb(materials["PhaseSequenceMat2"].Color));
        Assert.Equal([unrelated.Id], new FilteredElementCollector(document).OfClass(typeof(DirectShape)).ToElementIds());
    }

    private static (int, int, int) Rgb(Color color) => (color.Red, color.Green, color.Blue);
}
