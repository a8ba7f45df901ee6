using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ObteRo.Application.Circuit;
using ObteRo.Infrastructure.Circuit;
using ObteRo.Infrastructure.Instance;
using ObteRo.Infrastructure.UnitOfWork;
using ObteRo.Tests.TestSupport;
using ObteRo.Utils;
using Xunit;

namespace ObteRo.Tests.Commands;

[Collection("RevitHost")]
public class CircuitLayoutTests
{
    // The パス参照 pane's service and circuit picker, wired as CircuitLayoutV2View does, used as
    // CircuitLayoutV2ViewModel uses them: the circuit paths are drawn, the one picked (幹線2) is
    // routed with the pane's choices from CircuitLayoutSpec.json (EBD, 3φ3W, Al-Fe, the fixed
    // 600 V; 1000 A picked from the list). A TF starts the route at the path's first point and
    // busducts, cut to the BusductModelInfo.json lengths, follow the path round its corner.
    [Fact]
    public void LayoutLaysTheRouteAlongTheCircuitPath()
    {
        _ = typeof(AddinInitializer).Assembly;
        var doc = new Document();
        RevitModel.Host(doc);
        RevitModel.BusductSymbol(doc);
        RevitModel.JoinerSymbol(doc);
        RevitModel.JoinerSymbol(doc, "TF", XYZ.BasisX);
        RevitModel.JoinerSymbol(doc, "VLJ", XYZ.BasisY);
        new ElectricalSystem(doc, "幹線1").CircuitPath.AddRange(new[] { new XYZ(0, -30, 0), new XYZ(10, -30, 0), new XYZ(10, -40, 0) });
        new ElectricalSystem(doc, "幹線2").CircuitPath.AddRange(new[] { XYZ.Zero, new XYZ(20, 0, 0), new XYZ(20, 20, 0) });
        var pick = new XYZ(20, 10, 0);
        RevitApi.Uidoc.Selection.LaterPicks.Enqueue(d => new Reference(RevitModel.ElementAt<ModelCurve>(d, pick), pick));

        var service = CreateService();
        var selector = new ElectricalCircuitSelector(RevitApi.Uidoc);
        selector.BeginSession(service.GetAllCircuits().ToDictionary(c => c.Id, c => service.GetCircuitPath(c.Id)));
        var picked = selector.SelectCircuit();
        selector.EndSession();
        var spec = service.GetAllSpecs()[0];
        var wiring = spec.WiringSystems.Keys.First();
        var material = spec.GetMaterialsForWiringSystem(wiring)[0];
        var current = spec.GetRatedCurrentsForMaterial(wiring, material).Single(c => c.ToDisplayString() == "1000");
        var voltage = service.GetRatedVoltageOptions(spec.ModelType)[0];

        Assert.True(service.Execute(picked.Id, spec.ModelType, false, wiring, material, current, voltage, true));

        Assert.Equal(new[] { "TF 0,0-0,0", "HD 0,0-9.843,0", "PJ 9.843,0-9.843,0", "HD 9.843,0-18.701,0", "PJ 18.701,0-18.701,0",
            "HD 18.701,0-20,0", "VLJ 20,0-20,0", "HD 20,0-20,9.843", "PJ 20,9.843-20,9.843", "HD 20,9.843-20,18.701",
            "PJ 20,18.701-20,18.701", "HD 20,18.701-20,20" }, RevitModel.PlanRoute(doc));
        Assert.Equal(2, RevitModel.FreeEnds(doc));
    }

    // The older layout pane's route refuses a path of two points with its dialog, as FirstCreatePJ
    // needs a third.
    [Fact]
    public void LegacyLayoutRefusesAPathOfTwoPoints()
    {
        var doc = new Document();
        RevitModel.Host(doc);
        RevitModel.BusductSymbol(doc, "EBD_HD").AddParameter("配線方式", "3φ3W");
        var circuit = new ElectricalSystem(doc, "幹線1");
        circuit.CircuitPath.AddRange(new[] { XYZ.Zero, new XYZ(20, 0, 0) });

        Assert.False(new ObteRo.Models.Routing.LayoutRoute().Execute(circuit, "EBD", "3φ3W", "Al-Fe", "1000", false));
        Assert.Equal("有効な回路パスが取得できませんでした。", Assert.Single(Autodesk.Revit.UI.TaskDialog.Shown).MainInstruction);
    }

    // A path that rises 1 ft (304.8 mm, short of the 430 mm an E-BD run needs between two
    // elbows) and turns: the VLJ, the rise and the HLJ become one HLVLUR unit, whose rise is drawn
    // out to the family's least (高さ / 2 + 35 mm = 385 mm), and the run goes on from its top.
    [Fact]
    public void LayoutTurnsAShortRiseIntoOneUnit()
    {
        var doc = new Document();
        RevitModel.Host(doc);
        RevitModel.BusductSymbol(doc);
        RevitModel.JoinerSymbol(doc, "TF", XYZ.BasisX);
        RevitModel.JoinerSymbol(doc, "VLJ", XYZ.BasisY);
        RevitModel.JoinerSymbol(doc, "HLJ", XYZ.BasisZ, -XYZ.BasisX);
        RevitModel.UnitSymbol(doc, "HLVLUR");
        new ElectricalSystem(doc, "幹線1").CircuitPath.AddRange(new[] { XYZ.Zero, new XYZ(10, 0, 0), new XYZ(10, 0, 1), new XYZ(10, 8, 1) });
        var service = CreateService();
        var spec = service.GetAllSpecs()[0];
        var wiring = spec.WiringSystems.Keys.First();
        var material = spec.GetMaterialsForWiringSystem(wiring)[0];
        var current = spec.GetRatedCurrentsForMaterial(wiring, material).Single(c => c.ToDisplayString() == "1000");

        Assert.True(service.Execute(service.GetAllCircuits()[0].Id, spec.ModelType, false, wiring, material, current,
            service.GetRatedVoltageOptions(spec.ModelType)[0], false));

        Assert.Equal(new[] { "TF 0,0-0,0", "HD 0,0-10,0", "HLVLUR 10,0-10,0", "HD 10,0-10,8" }, RevitModel.PlanRoute(doc));
        Assert.Equal(385 / 304.8, RevitModel.Ends(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Last())[^1].Z, 9);
        Assert.Equal(2, RevitModel.FreeEnds(doc));
    }

    private static CircuitLayoutApplicationService CreateService()
    {
        var doc = RevitApi.Doc;
        var (coordination, _, joiners) = RouteServiceGraph.Build(doc, RevitApi.Uidoc);
        return new CircuitLayoutApplicationService(new RevitUnitOfWork(doc), new CircuitRepository(doc), joiners, new ElementRepository(doc),
            coordination, new CircuitLayoutSpecRepository(), new CircuitLayoutRatedVoltageRepository(doc));
    }
}
