using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.OpeningFromButton.Utils;
using ObteRo.Services.VoltageDropCalculation;
using ObteRo.Tests.TestSupport;
using ObteRo.View.VoltageDropCalculation;
using ObteRo.ViewModel;
using Xunit;
using Phase = ObteRo.Models.VoltageDropCalculation.TerminalPartModel.PhaseType;

namespace ObteRo.Tests.Addin;

[Collection("RevitHost")]
public class VoltageDropTests
{
    private static readonly ElementId Column = new(7);
    private readonly Document _document = new();

    // TR-1 (200 V) feeds system S1 of EBD 1000 A from a feed-in part 3 m away and 2.5 m up:
    // FD 0.5 + 9.5 m to PJ-A (PB-A, 50 kVA at demand factor 80), 20 m more to PJ-B (PB-B,
    // 30 kVA). Opened as the window opens it, each load's drop is √3 × I × L × (R cosθ + X sinθ)
    // with the shipped 72 and 16 mΩ/km and the route in metres.
    [Fact]
    public void WindowOpensWithEachLoadsDropFromTheRoute()
    {
        var start = SystemS1("TR-1");
        var viewModel = new VoltageDropCalculationViewModel(VoltageDropCalculationViewFactory.CreateDependencies(_document));
        viewModel.Initialize();
        viewModel.SelectedColumnIndex = 4 + viewModel.DynamicColumnNames.IndexOf(start.Id);

        var rows = viewModel.DetailTable.Where(r => r.Load != null).OrderBy(r => r.LengthTotal).ToList();
        double impedance = 72 * 0.8 + 16 * 0.6, currentA = 50000 / (1.732 * 200), currentB = 30000 / (1.732 * 200);
        var dropA = 1.732 * (currentA + currentB) * 0.8 * 15.5 * impedance * 1e-6;
        Assert.Equal(["PB-A", "PB-B"], rows.Select(r => r.LoadName));
        Assert.Equal([15.5, 35.5], rows.Select(r => r.LengthTotal), new Tolerance());
        Assert.Equal([dropA, dropA + 1.732 * currentB * 20 * impedance * 1e-6], rows.Select(r => r.VoltageDropTotal), new Tolerance());
    }

    // An unnamed TR is shown in its dialog, and the window does not open.
    [Fact]
    public void UnnamedTrIsRefusedBeforeTheWindowOpens()
    {
        SystemS1("");

        Assert.Throws<InvalidOperationException>(() => new VoltageDropCalculationViewModel(VoltageDropCalculationViewFactory.CreateDependencies(_document)));
        Assert.Equal("TRパラメータエラー", Assert.Single(Autodesk.Revit.UI.TaskDialog.Shown).Title);
    }

    // The detail table of one system, built and computed in the view model's order: marked
    // loads at 10, 30 and 45 m drawing 10, 20 and 5 A on a three-phase busway (R 100, X 50,
    // power factor 0.8) fed at 200 V.
    [Fact]
    public void DetailTableGivesSectionAndCumulativeDrops()
    {
        var terminal = Terminal(Phase.Three);
        var rows = Compute(terminal, [Marked(terminal, 10, 3.464), Marked(terminal, 30, 6.928), Marked(terminal, 45, 1.732)]);

        Assert.Equal([10, 20, 15], rows.Select(r => r.Length));
        Assert.Equal([35, 25, 5], rows.Select(r => r.BusLoadCurrent), new Tolerance());
        Assert.Equal([0.066682, 0.09526, 0.014289], rows.Select(r => r.VoltageDrop), new Tolerance());
        Assert.Equal([0.066682, 0.161942, 0.176231], rows.Select(r => r.VoltageDropTotal), new Tolerance());
        Assert.Equal([0.033341, 0.080971, 0.0881155], rows.Select(r => r.VoltageDropRate), new Tolerance());
        Assert.All(rows, r => Assert.Equal(2.0, r.AllowableVoltageDropRate));
    }

    // A cable feed-in row runs the route's whole length, carries the main breaker's cumulative
    // current at the terminal's demand factor, and uses the cable's R and X shared over its
    // parallel count.
    [Fact]
    public void FeedInCableRowUsesTheCableAndTheWholeLoad()
    {
        var terminal = Terminal(Phase.Three, isCable: true);
        terminal.SetLength(50);
        var feedIn = new SystemDiagramRowModel();
        feedIn.Cells[Column.ToString()] = new SystemDiagramCellModel { IsFeedInBoxVisible = true };

        var rows = Compute(terminal, [feedIn, Marked(terminal, 10, 3.464)]);

        Assert.Equal([40, 10], rows.Select(r => r.Length));
        Assert.Equal([8, 10], rows.Select(r => r.BusLoadCurrent), new Tolerance());
        Assert.Equal([0.0609664, 0.019052], rows.Select(r => r.VoltageDrop), new Tolerance());
        Assert.Equal(0.0800184, rows[0].VoltageDropTotal, 6);
    }

    // Single phase counts the drop once, three phase √3 (1.732) times; any other phase leaves
    // the drop, its total and its rate empty.
    [Theory]
    [InlineData(Phase.Single, 0.0011)]
    [InlineData(Phase.Three, 0.0019052)]
    [InlineData(Phase.Unknown, double.NaN)]
    public void PhaseSetsTheDropFactor(Phase phase, double expected)
    {
        var row = new VoltageDropRowModel { TerminalPart = Terminal(phase), Tr = Tr(), Length = 10, BusLoadCurrent = 1 };

        VoltageDropRowModel.CalculateAllVoltageDropValues([row]);

        Assert.Equal(expected, row.VoltageDrop, 6);
        Assert.Equal(expected, row.VoltageDropTotal, 6);
        Assert.Equal(expected / 2, row.VoltageDropRate, 6);
    }

    // Up to 60 m the configured rate applies; beyond it the standard limits 5 % (120 m),
    // 6 % (200 m) and 7 %.
    [Theory]
    [InlineData(60, 2.0)]
    [InlineData(120, 5.0)]
    [InlineData(200, 6.0)]
    [InlineData(200.5, 7.0)]
    public void AllowableRateFollowsTheCircuitLength(double length, double expected)
    {
        var terminal = Terminal(Phase.Three);
        var rows = new List<VoltageDropRowModel> { new(), new() { Load = Load(terminal, length / 2, 1) }, new() { Load = Load(terminal, length, 1) } };

        Assert.Equal(expected, VoltageDropEvaluator.ApplyAllowableVoltageDropRate(rows, 2.0));
    }

    // A PJ's PB connector linked to a PB's PB connector pairs the two, and the PB joins the
    // system whose start part has the PB's 系統No. Components that are not PJs are not mapped.
    [Fact]
    public void PbPjMappingPairsLinkedPbConnectors()
    {
        var pj = Instance("E-BD_PJ", null, "PB");
        var notPj = Instance("E-BD_PJ", "PB");
        var pb = Instance("PB", "PB");
        var otherPb = Instance("PB", "PB");
        pb.AddParameter("系統No", "S1");
        using (var transaction = new Transaction(_document, "link"))
        {
            transaction.Start();
            Connectors(pj)[1].ConnectTo(Connectors(pb)[0]);
            Connectors(notPj)[0].ConnectTo(Connectors(otherPb)[0]);
            transaction.Commit();
        }
        var terminal = Terminal(Phase.Three, systemNumber: "S1");
        var service = new PbPjMappingService();

        new PbPjMappingBuilder(service).BuildFromComponents(
            new() { ["system"] = [Component(pj, true), Component(notPj, false)] }, [Terminal(Phase.Three, systemNumber: "S2"), terminal]);

        Assert.Equal(pb.Id, service.GetPb(pj.Id));
        Assert.Equal(pj.Id, service.GetPjByPb(pb.Id));
        Assert.Equal(terminal.ElementId, service.GetSystemIdByPb(pb.Id));
        Assert.False(service.HasPb(notPj.Id));
        Assert.Null(service.GetPjByPb(otherPb.Id));
    }

    // A PB recreated under a new id keeps its PJ and system, and a replaced start part's
    // systems follow it to the new instance.
    [Fact]
    public void PbPjMappingFollowsRecreatedElements()
    {
        var (pj, oldPb, newPb, oldSystem) = (new ElementId(1), new ElementId(-5), new ElementId(2), new ElementId(3));
        var newStart = Instance("E-BD_FEJD");
        var service = new PbPjMappingService();
        service.SetMapping(pj, oldPb);
        service.SetSystemMapping(oldPb, oldSystem);

        service.UpdatePbId(oldPb, newPb);
        service.UpdateSystemIds(new() { [oldSystem] = newStart });

        Assert.Equal(newPb, service.GetPb(pj));
        Assert.Equal(pj, service.GetPjByPb(newPb));
        Assert.Null(service.GetPjByPb(oldPb));
        Assert.Equal(newStart.Id, service.GetSystemIdByPb(newPb));
    }

    // A route heading back toward its TR: each part spans from the connector it is entered by to
    // its other end, so a run whose ends are 1 ft apart is 1 ft long, not 0.
    [Fact]
    public void RouteHeadingBackToTheTrKeepsEachPartsLength()
    {
        var start = SystemS1("TR-1");
        var terminal = new TerminalPartModel(new FloorModel(), "S1", "CEP", XYZ.Zero, start.Id,
            new TrDefinition(new ElementId(1), "TR-1", "TR", "1F", 0, 200, new XYZ(500, 0, 0)), true, null, 0.8, 80,
            "EBD", "1000", 100, 50, start, Connectors(start)[0], Phase.Three, false, null, "CV", 100, 2);

        var components = new ComponentTraverseService().GetAllConnectedComponents(terminal);

        Assert.Equal(1.0, components[1].Length, 9);
    }

    // Loads come in from CSV and the edit dialog: "1,500" is fifteen hundred, "0,125" keeps its
    // decimal comma, and an edit to no capacity is flagged instead of counting as 0 kVA.
    [Fact]
    public void LoadCapacitiesAreReadAndEditedAsWritten()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "負荷名称,フロア,負荷容量,単位,需要率\nA,1F,\"1,500\",kVA,80\nB,1F,\"0,125\",kVA,80\n");
        var records = new LoadCsvReader().Read(path);
        File.Delete(path);
        var load = Load(Terminal(Phase.Three), 10, 50);

        load.UpdateEditableProperties(new FloorModel(), "load", 0, LoadModel.PowerCapacityType.VoltAmpare, 100);

        Assert.Equal([1500, 0.125], records.Select(r => r.Capacity!.Value));
        Assert.True(double.IsNaN(load.DemandCapacity));
        Assert.Single(load.CapacityValidationMessages);
    }

    // System numbers sort naturally, also with a digit run too long for an int.
    [Fact]
    public void LongSystemNumbersSortNaturally()
    {
        Assert.True(NaturalComparer.Instance.Compare("S20261216123000", "S2") > 0);
        Assert.True(NaturalComparer.Instance.Compare("S2", "S10") < 0);
    }

    private List<VoltageDropRowModel> Compute(TerminalPartModel terminal, List<SystemDiagramRowModel> mainRows)
    {
        var builder = new DetailTableBuilder(terminal.TrDefinition!, terminal);
        var rows = mainRows.Select(main =>
        {
            var row = builder.BuildRowFromMain(main);
            row.IsFeedInBox = main.Cells[Column.ToString()].IsFeedInBoxVisible;
            return row;
        }).ToList();
        VoltageDropRowModel.CalculateMarkedLengthTotal(rows);
        VoltageDropRowModel.CalculateLoadCurrentTotal(rows, mainRows, Column);
        VoltageDropRowModel.CalculateBusLoadCurrent(rows);
        VoltageDropRowModel.CalculateAllVoltageDropValues(rows);
        var dropRate = VoltageDropEvaluator.ApplyAllowableVoltageDropRate(rows, 2.0);
        foreach (var r in rows) r.AllowableVoltageDropRate = dropRate;
        return rows;
    }

    private SystemDiagramRowModel Marked(TerminalPartModel terminal, double length, double kva)
    {
        var row = new SystemDiagramRowModel { Load = Load(terminal, length, kva), MarkColumnElementId = Column };
        row.Cells[Column.ToString()] = new SystemDiagramCellModel { IsMarkVisible = true };
        return row;
    }

    private static LoadModel Load(TerminalPartModel terminal, double length, double kva)
    {
        var load = new LoadModel(1, new ElementId(100), new FloorModel(), "load", kva, 0, length, 100, terminal, LoadModel.PowerCapacityType.VoltAmpare, 100);
        load.CalculateLoadCurrent(200, terminal.Phase, terminal.PowerFactor);
        return load;
    }

    private static TrDefinition Tr() => new(new ElementId(1), "TR-1", "TR", "1F", 0, 200, XYZ.Zero);

    private TerminalPartModel Terminal(Phase phase, bool isCable = false, string systemNumber = "S1")
    {
        var instance = Instance("E-BD_FEJD");
        return new TerminalPartModel(new FloorModel(), systemNumber, "CEP", XYZ.Zero, instance.Id, Tr(), true, null, 0.8, 80,
            "EBD", "1000", 100, 50, instance, null, phase, isCable, "CV 100sq", "CV", 100, 2, 200, 100);
    }

    private FamilyInstance Instance(string familyName, params string?[] connectorDescriptions)
    {
        var symbol = new FamilySymbol(new Family(_document, familyName, new Category(BuiltInCategory.OST_CableTrayFitting)), "type");
        foreach (var description in connectorDescriptions) symbol.AddInstanceConnector(Transform.Identity, false, description);
        return new FamilyInstance(symbol, Transform.Identity);
    }

    /// <summary>
    /// The model of <see cref="WindowOpensWithEachLoadsDropFromTheRoute"/> on level 1F, with the
    /// TR named <paramref name="trName"/>; returns the part S1 starts from.
    /// </summary>
    private FamilyInstance SystemS1(string trName)
    {
        RevitModel.Host(_document);
        _ = new Level(_document, "1F", 0);
        Place(Symbol("30300_受変電設備_前後面保守形_変圧器盤", BuiltInCategory.OST_ElectricalEquipment), 0, 0,
            ("名称", trName), ("定格入力電圧", UnitUtils.ConvertToInternalUnits(200, UnitTypeId.Volts)));
        var feedIn = Symbol("E-BD_FEJD", BuiltInCategory.OST_CableTrayFitting, ("型式", "EBD"), ("定格電流", "1000"), ("配電方式", "3φ3W"), ("材質", "Al"));
        var run = Symbol("E-BD_HD", BuiltInCategory.OST_CableTrayFitting, ("タイプ", "DUCT"), ("形状", "HD"));
        var pj = Symbol("E-BD_PJ", BuiltInCategory.OST_CableTrayFitting, ("タイプ", "JOINER"), ("形状", "PJ"));
        var pb = Symbol("E-BD_PB", BuiltInCategory.OST_ElectricalEquipment);
        foreach (var symbol in new[] { feedIn, run, pj }) symbol.AddInstanceConnector(Transform.Identity, true);
        foreach (var symbol in new[] { run, pj }) symbol.AddInstanceConnector(Transform.CreateTranslation(XYZ.BasisX), false);
        foreach (var symbol in new[] { pj, pb }) symbol.AddInstanceConnector(Transform.Identity, false, "PB");
        (string, object)[] end = [("系統端点", 1), ("グループ", "TR-1"), ("系統No", "S1"), ("力率", 0.8)];
        var route = new[]
        {
            Place(feedIn, 3, 2.5, [.. end, ("FD", 0.5 / 0.3048)]), Place(run, 4, 2.5, ("FD", 9.5 / 0.3048)), Place(pj, 13, 2.5),
            Place(run, 14, 2.5, ("FD", 20 / 0.3048)), Place(pj, 33, 2.5), Place(run, 34, 2.5, ("FD", 5 / 0.3048)), Place(feedIn, 40, 2.5, end),
        };
        var pbA = Place(pb, 13, 1, ("盤名称", "PB-A"), ("接続先負荷容量", 50.0), ("kVA", 1), ("系統No", "S1"), ("部屋名", "EPS-1"), ("需要率", 80.0));
        var pbB = Place(pb, 33, 1, ("盤名称", "PB-B"), ("接続先負荷容量", 30.0), ("kVA", 1), ("系統No", "S1"), ("部屋名", "EPS-1"), ("需要率", 100.0));
        using var transaction = new Transaction(_document, "connect");
        transaction.Start();
        for (int i = 0; i + 1 < route.Length; i++) Connectors(route[i]).Last(c => c.Description != "PB").ConnectTo(Connectors(route[i + 1])[0]);
        Connectors(route[2])[2].ConnectTo(Connectors(pbA)[0]);
        Connectors(route[4])[2].ConnectTo(Connectors(pbB)[0]);
        transaction.Commit();
        return route[0];
    }

    private FamilySymbol Symbol(string familyName, BuiltInCategory category, params (string Name, string Value)[] typeParameters)
    {
        var symbol = new FamilySymbol(new Family(_document, familyName, new Category(category)), "type");
        foreach (var (name, value) in typeParameters) symbol.AddParameter(name, value);
        return symbol;
    }

    /// <summary>An instance <paramref name="x"/> m along and <paramref name="z"/> m up.</summary>
    private static FamilyInstance Place(FamilySymbol symbol, double x, double z, params (string Name, object Value)[] parameters)
    {
        var instance = new FamilyInstance(symbol, Transform.CreateTranslation(new XYZ(x / 0.3048, 0, z / 0.3048)));
        foreach (var (name, value) in parameters) instance.AddParameter(name, value);
        return instance;
    }

    private static ComponentModel Component(FamilyInstance instance, bool isPj) => new(instance, 0, isPj, null!, null!, 0);

    private static Connector[] Connectors(FamilyInstance instance) =>
        instance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().OrderBy(c => c.Id).ToArray();

    private sealed class Tolerance : IEqualityComparer<double>
    {
        public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-6;
        public int GetHashCode(double obj) => 0;
    }
}
