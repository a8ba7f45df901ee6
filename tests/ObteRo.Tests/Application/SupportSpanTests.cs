/*
 * Tests three steps of the support span check against in-memory fakes. The first computes
 * allowable spans Lsx and Lsy from a run's section moduli and steel stress. The second splits a
 * run's length between its supports. The third colours runs by comparing support intervals with
 * those allowable spans. The span results from the evaluation service feed straight into the
 * colouring service. The busduct fixture, the colour recorder and the no-op unit of work are
 * internal so SupportStrengthTests can reuse them.
 */
using ObteRo.Application.Support;
using ObteRo.Application.UnitOfWork;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Support;
using Xunit;

namespace ObteRo.Tests.Application;

public class SupportSpanTests
{
    /// <summary>
    /// The colour a run is expected to get when its intervals are within the allowable spans.
    /// </summary>
    private static readonly RgbColorValueObject Ok = new(140, 210, 255);
    private static readonly RgbColorValueObject Red = new(255, 0, 0);

    // Horizontal layout: Lsx bends about X (10), Lsy about Y (40); w = 50 kgf/m. SST runs are
    // checked with aluminium steel, every other model with iron. Max is Lsx within 12 m.
    [Theory]
    [InlineData(BusductModelEnum.EBD, 2400.0)]
    [InlineData(BusductModelEnum.SST, 600.0)]
    public void AllowableSpansComeFromTheRunsSizeAndSteel(BusductModelEnum model, double sigma)
    {
        // The size fake returns section moduli 10 and 40 for every key. The steel fake returns 600
        // for aluminium and 2400 otherwise, so each row only changes the stress used.
        var service = new SeismicAllowableSupportSpanCalculationApplicationService(new SizeDefinitions(), new SteelDefinitions());

        var (x, y, max) = service.CalculateAllowableSpans(
            Busduct(model), new HorizontalSeismicCoefficientValueObject(1.0), new VerticalSeismicCoefficientValueObject(2.0));

        // 0.5 is the 50 kgf/m weight per centimetre, and the division by 100 turns centimetres
        // into metres. For EBD, sqrt(8 * 10 * 2400 / 0.5) / 100 is about 6.20 m.
        Assert.Equal(Math.Sqrt(8 * 10 * sigma / 0.5) / 100, x!.Value, 9);
        // Lsy divides the weight by Kv 2.0. For EBD this gives sqrt(768000) / 100, about 8.76 m.
        Assert.Equal(Math.Sqrt(8 * 40 * sigma / (2.0 * 0.5)) / 100, y!.Value, 9);
        // Lsx is the smaller span in both rows (6.20 against 8.76 m for EBD, 3.10 against 4.38 m
        // for SST), so the maximum equals x.
        Assert.Equal(x.Value, max.Value, 9);
    }

    // One 10 m run: hangers at 2 and 7, a seismic support at 5. Each support carries the full
    // distance to a run end and half the distance to a neighbour of any type; the seismic
    // strength span counts only seismic neighbours. Hanger results come first.
    [Fact]
    public void SupportSpansSplitTheRunBetweenNeighbours()
    {
        var system = System(
            [Component(100, 0, 10)],
            [Support(1, "SH01", 2), Support(2, "SH01", 7), Support(3, "SS02", 5)]);
        // The repository fake returns this system whatever busduct id is asked for.
        var service = new SeismicSupportSpanEvaluationApplicationService(new SystemRepository(system), new SupportSpanCalculationDomainService());

        var results = service.CalculateSupportSpans(new ElementIdValueObject(100), Scope(100));

        // Support 1 at x=2 gets 2 to the run end plus 1.5, half the gap to support 3. Support 2 at
        // x=7 gets 1 plus 3 to the end, 4 in all. Support 3 at x=5 gets 1.5 + 1 = 2.5. It has no
        // seismic neighbour, so its seismic span is the full 5 + 5 = 10, and both hangers get 0.
        Assert.Equal(
            new (long, double, double, double)[] { (1, 3.5, 3.5, 0), (2, 4, 4, 0), (3, 2.5, 2.5, 10) },
            results.Select(r => (r.SupportElementId.Value, r.SupportSpanForAllowableComparison.Total,
                r.HorizontalSupportSpanForStrengthCalculation.Total, r.SeismicSupportSpanForStrengthCalculation.Total)));
    }

    // Two 10 m runs with seismic supports at 1 and 19 and a hanger at 9. Seismic intervals are
    // checked against Lsx, intervals between all supports against Lsy; a missing allowable span
    // colours red.
    [Theory]
    [InlineData(20.0, 12.0, true)]
    [InlineData(10.0, 12.0, false)]
    [InlineData(null, 12.0, false)]
    public void RunsAreColouredBySupportIntervalAgainstAllowableSpans(double? lsx, double? lsy, bool expectOk)
    {
        // The seismic interval runs from 1 to 19, 18 m. The intervals between all supports are 8 m
        // and 10 m, both within the Lsy of 12.
        var system = System(
            [Component(100, 0, 10), Component(101, 10, 20)],
            [Support(1, "SS02", 1), Support(2, "SH01", 9), Support(3, "SS02", 19)]);
        var repository = new SystemRepository(system);
        var colors = new ColorRepository();
        // Both runs are in every list of the scope, so both are expected to be coloured.
        var scope = Scope(100, 101);
        var selected = new ElementIdValueObject(100);
        var results = new SeismicSupportSpanEvaluationApplicationService(repository, new SupportSpanCalculationDomainService())
            .CalculateSupportSpans(selected, scope);
        // The no-op unit of work lets colouring run without real transactions.
        var service = new SeismicSupportSpanColoringApplicationService(repository, colors, new UnitOfWork(), new SupportSpanColoringDomainService());

        // Lsx 20 passes the 18 m seismic interval and Lsx 10 fails it. A null Lsx is expected to
        // colour both runs red.
        service.ApplyComponentColorsBySupportSpan(selected, scope, lsx, lsy, results);

        var expected = expectOk ? Ok : Red;
        // Results are sorted by id because the order of the colour dictionary is not relied on.
        Assert.Equal(new[] { (100L, expected), (101L, expected) }, colors.Applied!.Select(c => (c.Key.Value, c.Value)).OrderBy(c => c.Item1));
    }

    /// <summary>
    /// Shared horizontal EBD run with element id 100. Its unit weight defaults to 50 kgf/m, and
    /// SupportStrengthTests lowers it to 20.
    /// </summary>
    internal static SeismicBusductEntity Busduct(BusductModelEnum model = BusductModelEnum.EBD, double unitWeight = 50) => new(
        new ElementIdValueObject(100), 3.0, null, 10.0,
        new BusductLayoutDirectionValueObject(DirectionEnum.Horizontal),
        new BusductModelValueObject(model),
        new WiringSystemValueObject("3φ4W"),
        new BusductInstallationEnvironmentValueObject(BusductInstallationEnvironmentEnum.Indoor),
        new MaterialValueObject("Al-Fe"),
        new RatedCurrentValueObject("600"),
        new UnitWeightValueObject(unitWeight),
        new RgbColorValueObject(0, 0, 0));

    private static SeismicTargetScopeResultValueObject Scope(params long[] ids)
    {
        var list = ids.Select(id => new ElementIdValueObject(id)).ToList();
        // The same id list fills all four lists, and the decision map is empty.
        return new SeismicTargetScopeResultValueObject(
            new Dictionary<ElementIdValueObject, SeismicTargetScopeDecisionValueObject>(), list, list, list, list, false);
    }

    private static SupportSpanSystemValueObject System(
        SupportSpanSystemComponentValueObject[] components, SupportSpanSupportValueObject[] supports) => new(components, supports);

    // A straight run along X; its box spans z 0 to 0.5.
    private static SupportSpanSystemComponentValueObject Component(long id, double fromX, double toX) => new(
        new ElementIdValueObject(id), toX - fromX,
        new AxisAlignedBoundingBoxValueObject(new PositionValueObject(fromX, -0.5, 0), new PositionValueObject(toX, 0.5, 0.5)),
        false, new PositionValueObject(fromX, 0, 0.25), new PositionValueObject(toX, 0, 0.25));

    // A support hanging below the run, touching its underside at x.
    private static SupportSpanSupportValueObject Support(long id, string shape, double x) => new(
        new ElementIdValueObject(id), SupportShapeValueObject.TryCreate(shape)!,
        new AxisAlignedBoundingBoxValueObject(new PositionValueObject(x - 0.1, -0.5, -1), new PositionValueObject(x + 0.1, 0.5, 0)));

    /// <summary>
    /// Every lookup returns section moduli 10 and 40, whatever the model or rating.
    /// </summary>
    private sealed class SizeDefinitions : IBusductSizeDefinitionRepository
    {
        public BusductSizeDefinitionValueObject FindDefinition(BusductModelValueObject model, BusductInstallationEnvironmentValueObject environment,
            MaterialValueObject material, WiringSystemValueObject wiringSystem, RatedCurrentValueObject ratedCurrent) =>
            new(model, environment, material, wiringSystem, ratedCurrent, new BusductSectionModulusValueObject(10, 40));
    }

    private sealed class SteelDefinitions : ISteelDefinitionRepository
    {
        public SteelDefinitionValueObject FindDefinition(SteelMaterialValueObject material)
        {
            // Aluminium gets 600 and any other material 2400 as its first two short-term values.
            // This is what separates the SST row from the EBD row in the allowable span test.
            var shortTerm = material == SteelMaterialValueObject.Aluminum ? 600 : 2400;
            return new(material, new SteelAllowableStressValueObject(shortTerm, shortTerm, 100), new SteelAllowableStressValueObject(1, 1, 1));
        }
    }

    private sealed class SystemRepository(SupportSpanSystemValueObject system) : ISupportSpanSystemRepository
    {
        /// <summary>
        /// The primary-constructor parameter is captured, so every call returns the same system.
        /// </summary>
        public SupportSpanSystemValueObject GetSupportSpanSystem(ElementIdValueObject selectedBusductId) => system;
    }

    /// <summary>
    /// Records the last dictionary passed to ApplyColors so tests can assert on it. RestoreColors
    /// throws, so any tested path that restores colours fails.
    /// </summary>
    internal sealed class ColorRepository : ISupportSpanComponentColorRepository
    {
        /// <summary>
        /// Stays null until ApplyColors is called, which is why the assertions use the
        /// null-forgiving operator.
        /// </summary>
        public IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject>? Applied { get; private set; }
        public void ApplyColors(IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> componentColors) => Applied = componentColors;
        public void RestoreColors(IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> componentColors) => throw new NotSupportedException();
    }

    /// <summary>
    /// Every method does nothing, so transaction boundaries are not checked by these tests.
    /// </summary>
    internal sealed class UnitOfWork : IUnitOfWork
    {
        public void Begin(string name) { }
        public void Commit() { }
        public void Rollback() { }
        public void BeginGroup(string name) { }
        public void CommitGroup() { }
        public void RollbackGroup() { }
    }
}
