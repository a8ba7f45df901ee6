/*
 * Runs free seismic support placement end to end on an in-memory Revit document. A busduct type
 * with a 200 × 150 mm section, three support part families and one queued pick feed the real
 * definition, default selection, preparation and placement services. Definitions and defaults are
 * loaded first. The busduct is then wrapped into a single-element target scope and prepared into
 * components. Only after that does the placement loop consume the pick. The asserts read back the
 * one placed hanger's type, point and width parameters.
 */
using Autodesk.Revit.DB;
using ObteRo.Application.Support;
using ObteRo.Domain.Ceiling;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Seismic;
using ObteRo.Infrastructure.Support;
using ObteRo.Infrastructure.UnitOfWork;
using ObteRo.Tests.TestSupport;
using Xunit;
using SupportPart = ObteRo.Infrastructure.SupportPart;

namespace ObteRo.Tests.Addin;

[Collection("RevitHost")]
public class SeismicSupportPlacementTests
{
    // Free placement as the seismic check window wires it: one pick on a run places the hanger
    // (SH01, D-2 steel, M12 bolts by default) under the run, sized to the busduct section.
    [Fact]
    public void FreePlacementHangsOneHangerUnderThePickedRun()
    {
        // Forces the type initializer of AddinInitializer to run now, before any service is built;
        // if it has already run in this process, the call does nothing.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ObteRo.AddinInitializer).TypeHandle);
        var document = new Document();
        var uiapp = RevitModel.Host(document);
        var busductSymbol = RevitModel.BusductSymbol(document);
        // Dividing by 304.8 turns millimetres into the feet that Revit stores internally, so these
        // are 200 mm and 150 mm.
        busductSymbol.AddParameter("幅", 200 / 304.8, SpecTypeId.Length);
        busductSymbol.AddParameter("高さ", 150 / 304.8, SpecTypeId.Length);
        // A 10 ft run, its 200×150 section centred on its axis.
        XYZ[] corners = [new(-5, -0.328, -0.246), new(-5, 0.328, -0.246), new(-5, 0.328, 0.246), new(-5, -0.328, 0.246)];
        // The rectangle lies in the plane x = -5 and is extruded 10 ft along +X, so the solid
        // spans x from -5 to 5 with its section centred on the axis.
        busductSymbol.Geometry.Add(GeometryCreationUtilities.CreateExtrusionGeometry(
            [CurveLoop.Create(corners.Select((c, i) => (Curve)Line.CreateBound(c, corners[(i + 1) % 4])).ToList())], XYZ.BasisX, 10));
        var busduct = RevitModel.Busduct(busductSymbol, new XYZ(0, 0, 10), 10);
        var steel = new FamilySymbol(new Family(document, "Support_Parts_D", new Category(BuiltInCategory.OST_GenericModel)), "D-2 40×45");
        var bolt = new FamilySymbol(new Family(document, "Support_Parts_B", new Category(BuiltInCategory.OST_GenericModel)), "M12");
        var hanger = new FamilySymbol(new Family(document, "SH01", new Category(BuiltInCategory.OST_GenericModel)), "SH01");
        // The hanger type points at the steel and bolt symbols by id, which is how the placement
        // finds its D-2 member and M12 bolts.
        hanger.AddParameter("Support_Htype", steel.Id);
        hanger.AddParameter("Support_Btype", bolt.Id);
        // Both widths start at 0 so the asserts can show that placement wrote them.
        hanger.AddInstanceParameter("Support_W1", 0.0, SpecTypeId.Length);
        hanger.AddInstanceParameter("Support_W2", 0.0, SpecTypeId.Length);
        // The point selector takes this pick at x = 4 on the run's axis (z = 10) when the loop
        // asks for a point.
        uiapp.ActiveUIDocument.Selection.QueuedPicks.Enqueue(new Reference(busduct, new XYZ(4, 0, 10), null));

        var definitions = new SupportStructureDefinitionApplicationService(new SupportStructureDefinitionRepository()).LoadAll();
        var definition = definitions.Single(d => d.SupportType == "吊り支持材");
        var options = new SupportStructureDefaultSelectionApplicationService().LoadDefaults(definitions)["吊り支持材"];
        var selection = SeismicSupportFreePlacementApplicationService.CreateSelection(definition, options);
        var busductId = new ElementIdValueObject(busduct.Id.Value);
        // The busduct id fills every list of the scope and no decisions are given, so the only
        // target is the picked run.
        var scope = new SeismicTargetScopeResultValueObject(new Dictionary<ElementIdValueObject, SeismicTargetScopeDecisionValueObject>(), [busductId], [busductId], [busductId], [busductId], false);
        var components = new SeismicSupportPlacementPreparationApplicationService(
            new SeismicSupportPlacementPathRepository(document, new ConnectorRepository(document)),
            new SeismicSystemComponentRepository(document, new ConnectorRepository(document))).PrepareForFreePlacement(busductId, scope);
        var service = new SeismicSupportFreePlacementApplicationService(
            new SeismicSupportPlacementPointSelector(uiapp.ActiveUIDocument),
            new SupportRepository(new SeismicSupportPlacementRepository(document, new SupportPart.SteelSizeDefinitionRepository(), new BoltSizeDefinitionRepository())),
            new BusductSectionDimensionSelector(document),
            new SeismicSupportVerticalSteelAdjustmentApplicationService(
                new SeismicSupportVerticalSteelAdjustmentRepository(document), new CeilingDomainService(), new RevitUnitOfWork(document)));
        var messages = new List<string>();

        // Messages go to the list through the callback, so an empty list means the loop raised
        // none.
        var result = service.ExecutePlacementLoop(components, selection, () => definition, () => options, messages.Add);

        Assert.Empty(messages);
        var placed = (FamilyInstance)document.GetElement(new ElementId(Assert.Single(result.PlacedSupportIds).Value));
        Assert.Equal("SH01", placed.Symbol.Name);
        var at = ((LocationPoint)placed.Location).Point;
        // Exact equality: x and y are the pick's, and z drops from the axis at 10 by the
        // half-height 0.246 ft to the run's underside.
        Assert.Equal((4.0, 0.0, 10 - 0.246), (at.X, at.Y, at.Z));
        // A flat run takes its height: member 150 + 200, bolts 40 inside it.
        Assert.Equal(310, placed.LookupParameter("Support_W1").AsDouble() * 304.8, 6);
        // Both values are converted back to mm before comparing to 6 places: W2 = 150 + 200 = 350
        // and W1 = 350 − 40 = 310.
        Assert.Equal(350, placed.LookupParameter("Support_W2").AsDouble() * 304.8, 6);
    }
}
