/*
 * Drives the busduct routing services (fill, split and joint) against in-memory fakes of their
 * repositories. Each test builds straight ducts and joiners along X with the Duct and Joiner
 * helpers. These helpers also register the parts in the shared fakes, so the services can walk
 * from a connector to its owner and to its linked neighbour. The services report their work back
 * through the same fakes: new ducts get ids from 1001 and new joiners ids from 2001. Deletions
 * land in Deleted lists, and each connection becomes an "owner:index-owner:index" string in
 * Connected, which the asserts read in order.
 */
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Routing;
using ObteRo.Application.Unit;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Unit;
using Xunit;

namespace ObteRo.Tests.Application;

public class RoutingTests
{
    /// <summary>
    /// One instance of each fake per test, shared by the helpers and every service, so links made
    /// in setup are what the services see.
    /// </summary>
    private readonly Connectors _connectors = new();
    private readonly Ducts _ducts = new();
    private readonly Joiners _joiners = new();

    /// <summary>
    /// Each case changes exactly one property of the end duct through Duct's differs key; the empty
    /// key changes none and must pass.
    /// </summary>
    [Theory]
    [InlineData("model", "型式が異なります")]
    [InlineData("wiring", "配線方式が異なります")]
    [InlineData("material", "材質が異なります")]
    [InlineData("current", "定格電流が異なります")]
    [InlineData("voltage", "定格電圧が異なります")]
    [InlineData("", null)]
    public void FillNeedsMatchingEnds(string differs, string? expectedMessage)
    {
        // The start duct spans 0 to 5 and the end duct 10 to 15, a gap of 5 ft.
        var (isValid, message) = FillService().ValidateComponentsMatch(Duct(1, 0, 5), Duct(2, 10, 15, differs));

        Assert.Equal(expectedMessage is null, isValid);
        Assert.Equal(expectedMessage is null, message is null);
        // The "" fallbacks make the valid case pass Contains trivially, since that case already
        // checks for a null message.
        Assert.Contains(expectedMessage ?? "", message ?? "");
    }

    // The start end faces +X at the origin; the end connector decides the fill pattern.
    [Theory]
    [InlineData(10, 0, 0, -1, 0, 0, 0, 0, 1, FillTypeEnum.NoBend)]
    [InlineData(5, 5, 0, 0, -1, 0, 0, 0, 1, FillTypeEnum.OneBend)]
    [InlineData(10, 4, 0, -1, 0, 0, 0, 0, 1, FillTypeEnum.TwoBendTwistless)]
    [InlineData(10, 4, 3, -1, 0, 0, 0, 1, 0, FillTypeEnum.TwoBendTwisted)]
    [InlineData(-10, 0, 0, 1, 0, 0, 0, 0, 1, FillTypeEnum.Impossible)]
    public void FillPatternFollowsTheEndConnector(
        double x, double y, double z, double dx, double dy, double dz, double nx, double ny, double nz, FillTypeEnum expected)
    {
        // The end duct's own connector 2 is replaced by one placed at (x, y, z) with the given
        // facing and the last three values as its second direction. For example, (10, 0, 0) facing
        // -X lies straight ahead of the start's +X end and faces it, giving NoBend. (-10, 0, 0)
        // facing +X lies behind the start, giving Impossible.
        var end = Duct(2, x - 5, x);
        var endConnector = new ConnectorEntity(end.Id, 2, new PositionValueObject(x, y, z), new DirectionValueObject(dx, dy, dz), new DirectionValueObject(nx, ny, nz));

        // A copy of the end duct with connector 2 swapped for the test connector and a length of
        // 5.
        var fillType = FillService().DetermineFillType(Duct(1, -5, 0), new EbdSstRoutingBusductEntity(
            end.Id, end.PrimaryConnector, endConnector, end.Model, end.Shape, end.TypeName, end.WiringSystem, end.Material, end.RatedCurrent, 5, end.RatedVoltage));

        Assert.Equal(expected, fillType);
    }

    // A 5 ft run split every 2 ft becomes 2 + 2 + 1 ft busducts joined by PJs at 2 and 4; the
    // original is deleted and the pieces are chained from the start neighbour.
    [Fact]
    public void SplitReplacesTheRunWithJoinedPieces()
    {
        // Original duct id 10 from 0 to 5 ft. Only its start is linked, to neighbour 90, so
        // nothing is found beyond its end.
        var original = Duct(10, 0, 5);
        var neighbour = Connector(90, 1, 0, 1);
        _connectors.Link(neighbour, original.PrimaryConnector);
        var service = new SplitRouteApplicationService(new RoutingComponents(), _connectors, _ducts, _joiners);

        var (startConnector, endConnector) = service.GetTerminalConnectors(original);
        var (start, end) = service.GetEffectiveSplitEndPoints(original, startConnector, endConnector);
        // "609.6" mm is 2 ft, so 5 ft splits into pieces ending at 2, 4 and 5, with a PJ at each
        // inner cut.
        var (busducts, joiners) = service.ExecuteSplit(original, start, end, new SplitLengthsValueObject("609.6"), false, new PositionValueObject(1, 0, 0));
        service.ConnectComponents(busducts, joiners, startConnector, endConnector);

        // Rounding to 9 places absorbs the floating error from converting between mm and ft.
        Assert.Equal(new[] { (0.0, 2.0), (2.0, 4.0), (4.0, 5.0) }, busducts.Select(b => (Math.Round(b.Start.X, 9), Math.Round(b.End.X, 9))));
        Assert.Equal(new[] { (JoinerTypeEnum.PJ, 2.0), (JoinerTypeEnum.PJ, 4.0) }, joiners.Select(j => (j.JoinerType, Math.Round(j.Position.X, 9))));
        Assert.Equal(new[] { 10L }, _ducts.Deleted);
        // Pieces 1001 to 1003 alternate with PJs 2001 and 2002, each part's connector 2 to the
        // next one's connector 1. The chain starts at neighbour 90; no entry follows the last
        // piece, because its end has no neighbour.
        Assert.Equal(new[] { "90:1-1001:1", "1001:2-2001:1", "2001:2-1002:1", "1002:2-2002:1", "2002:2-1003:1" }, _connectors.Connected);
    }

    // A PJ between two straight runs merges them into one busduct spanning both far ends, which
    // is then connected to the neighbours the old runs had.
    [Fact]
    public void JointMergesTwoStraightsIntoOneBusduct()
    {
        // Runs 1 (0 to 5) and 2 (5 to 10) are joined by PJ 3 at x = 5, and neighbours 90 and 91
        // sit at the runs' far ends.
        var (joiner, first, second) = JointSetup(JoinerTypeEnum.PJ, ComponentModel.EBD, "");
        var startNeighbour = Connector(90, 1, 0, -1);
        var endNeighbour = Connector(91, 1, 10, 1);
        _connectors.Link(startNeighbour, first.PrimaryConnector);
        _connectors.Link(endNeighbour, second.SecondaryConnector);
        var service = JointService();

        // The runs are found by following the joiner's links in the Connectors fake and then
        // looking the linked connector up in Ducts.ByConnector.
        var (primary, secondary) = service.GetConnectedComponents(joiner);
        var (isValid, _) = service.ValidateJointRouteConditions(joiner, primary!, secondary!);
        var (startConnector, endConnector) = service.GetTerminalConnectors(joiner, primary!, secondary!);
        // ExecuteJoint returns a nullable result; .Value throws if the merge produced nothing.
        var result = service.ExecuteJoint(joiner, primary!, secondary!)!.Value;
        service.ConnectMergeResult(result, startConnector, endConnector);

        Assert.True(isValid);
        var merged = Assert.IsAssignableFrom<RoutingBusductEntity>(result.component);
        Assert.Equal((0.0, 10.0), (merged.Start.X, merged.End.X));
        Assert.Equal(new[] { 1L, 2L }, _ducts.Deleted);
        Assert.Equal(new[] { 3L }, _joiners.Deleted);
        // The merged duct gets the first fake id, 1001, and is wired to both old neighbours.
        Assert.Equal(new[] { "90:1-1001:1", "1001:2-91:1" }, _connectors.Connected);
    }

    /// <summary>
    /// Each case breaks one condition: a HLJ joiner, an SST joiner between EBD runs, a second run
    /// with other wiring or voltage, or a Joint between an HD run and a PJ-shaped one.
    /// </summary>
    [Theory]
    [InlineData(JoinerTypeEnum.HLJ, ComponentModel.EBD, "", "PJまたはJOINTのみ")]
    [InlineData(JoinerTypeEnum.PJ, ComponentModel.SST, "", "ジョイナの型式と結合対象のルートの型式が異なります")]
    [InlineData(JoinerTypeEnum.PJ, ComponentModel.EBD, "wiring", "配電方式が異なります")]
    [InlineData(JoinerTypeEnum.PJ, ComponentModel.EBD, "voltage", "定格電圧が異なります")]
    [InlineData(JoinerTypeEnum.Joint, ComponentModel.EBD, "shape", "組み合わせでは結合できません")]
    public void JointRefusesUnmatchedJoinerOrRuns(JoinerTypeEnum type, ComponentModel joinerModel, string differs, string expectedMessage)
    {
        var (joiner, first, second) = JointSetup(type, joinerModel, differs);

        var (isValid, message) = JointService().ValidateJointRouteConditions(joiner, first, second);

        Assert.False(isValid);
        Assert.Contains(expectedMessage, message);
    }

    /// <summary>
    /// The joiner's connector 1 is linked to the first run's end and its connector 2 to the second
    /// run's start, both ways in the Connectors fake.
    /// </summary>
    private (RoutingJoinerEntity Joiner, RoutingBusductEntity First, RoutingBusductEntity Second) JointSetup(
        JoinerTypeEnum type, ComponentModel joinerModel, string differs)
    {
        var first = Duct(1, 0, 5);
        var second = Duct(2, 5, 10, differs);
        var joiner = Joiner(3, type, 5, joinerModel);
        _connectors.Link(joiner.PrimaryConnector, first.SecondaryConnector);
        _connectors.Link(joiner.SecondaryConnector, second.PrimaryConnector);
        return (joiner, first, second);
    }

    /// <summary>
    /// Builds the real coordination graph over the fakes. The fill tests only touch members that
    /// return data, since the Units and RoutingComponents fakes throw on every call.
    /// </summary>
    private FillRouteApplicationService FillService()
    {
        var connectorComponents = new ConnectorComponentApplicationService(_joiners, new Units());
        var busducts = new BusductApplicationService(_ducts);
        var unitConversion = new UnitConversionApplicationService(connectorComponents, busducts, _connectors);
        var hdStart = new ShvHdStartUnitConversionApplicationService(connectorComponents, busducts, _connectors);
        var coordination = new RoutingCoordinationApplicationService(
            connectorComponents, busducts, _connectors, new RoutingComponents(), unitConversion, hdStart,
            new ShvElbowRouteApplicationService(connectorComponents, busducts, unitConversion, _connectors, hdStart));
        return new FillRouteApplicationService(coordination, new RoutingComponents());
    }

    private JointRouteApplicationService JointService() => new(new JoinerSelector(), _connectors, _ducts, _joiners, new Units());

    /// <summary>
    /// A connector on the X axis facing +X or -X by the sign of dx, with +Z as its second
    /// direction.
    /// </summary>
    private static ConnectorEntity Connector(long owner, int index, double x, double dx) =>
        new(new ElementIdValueObject(owner), index, new PositionValueObject(x, 0, 0), new DirectionValueObject(dx, 0, 0), new DirectionValueObject(0, 0, 1));

    // A straight run along X: connector 1 at its start facing -X, connector 2 at its end facing +X.
    private EbdSstRoutingBusductEntity Duct(long id, double fromX, double toX, string differs = "")
    {
        // Duct length is passed in mm, the feet between the ends times 304.8. The differs key
        // swaps one property to SST, PJ shape, 3φ3W, Cu-Fe, 800 A or V3600; any other key keeps
        // the values that Joiner also uses.
        var duct = new EbdSstRoutingBusductEntity(
            new ElementIdValueObject(id), Connector(id, 1, fromX, -1), Connector(id, 2, toX, 1),
            differs == "model" ? ComponentModel.SST : ComponentModel.EBD,
            differs == "shape" ? ComponentShape.PJ : ComponentShape.HD,
            "HD",
            new WiringSystemValueObject(differs == "wiring" ? "3φ3W" : "3φ4W"),
            new MaterialValueObject(differs == "material" ? "Cu-Fe" : "Al-Fe"),
            new RatedCurrentValueObject(differs == "current" ? "800" : "600"),
            (toX - fromX) * 304.8,
            differs == "voltage" ? new RatedVoltageValueObject(RatedVoltageValueObject.V3600) : RatedVoltageValueObject.Default600V);
        // Registers the duct so the services can get its connector pair by id and find it from
        // either of its connector objects.
        _connectors.Pairs[id] = (duct.PrimaryConnector, duct.SecondaryConnector);
        _ducts.ByConnector[duct.PrimaryConnector] = duct;
        _ducts.ByConnector[duct.SecondaryConnector] = duct;
        return duct;
    }

    /// <summary>
    /// Both joiner connectors sit at x, connector 1 facing -X and 2 facing +X, and the type name is
    /// the enum's name.
    /// </summary>
    private static EbdSstRoutingJoinerEntity Joiner(long id, JoinerTypeEnum type, double x, ComponentModel model = ComponentModel.EBD) => new(
        new ElementIdValueObject(id), type, new PositionValueObject(x, 0, 0), Connector(id, 1, x, -1), Connector(id, 2, x, 1),
        model, ComponentShape.PJ, type.ToString(), new WiringSystemValueObject("3φ4W"), new MaterialValueObject("Al-Fe"),
        new RatedCurrentValueObject("600"), RatedVoltageValueObject.Default600V);

    /// <summary>
    /// Link records a link both ways for GetConnectedConnector, while Connect only logs a string.
    /// Connections made by a service therefore never change what GetConnectedConnector returns.
    /// </summary>
    private sealed class Connectors : IConnectorRepository
    {
        private readonly Dictionary<ConnectorEntity, ConnectorEntity> _links = new();
        public Dictionary<long, (ConnectorEntity, ConnectorEntity)> Pairs { get; } = new();
        public List<string> Connected { get; } = new();

        /// <summary>
        /// Assigns the tuple both ways at once; linking a connector again overwrites its earlier
        /// partner.
        /// </summary>
        public void Link(ConnectorEntity a, ConnectorEntity b) => (_links[a], _links[b]) = (b, a);
        public void Connect(ConnectorEntity source, ConnectorEntity target) =>
            Connected.Add($"{source.OwnerId.Value}:{source.Index}-{target.OwnerId.Value}:{target.Index}");
        public (ConnectorEntity primary, ConnectorEntity secondary)? GetPrimaryAndSecondaryConnectors(ElementIdValueObject elementId) =>
            Pairs.TryGetValue(elementId.Value, out var pair) ? pair : null;
        public ConnectorEntity? GetConnectedConnector(ConnectorEntity connector) => _links.GetValueOrDefault(connector);
        public ConnectorEntity? GetNearestConnector(ElementIdValueObject elementId, PositionValueObject selectedPoint) => throw new NotSupportedException();
    }

    /// <summary>
    /// Created ducts take ids counting up from 1001 and keep only the X of their end points. They
    /// are not added to ByConnector, so FindByConnector never returns them.
    /// </summary>
    private sealed class Ducts : IDuctRepository
    {
        private long _nextId = 1001;
        public Dictionary<ConnectorEntity, IDuctEntity> ByConnector { get; } = new();
        public List<long> Deleted { get; } = new();

        public void SetStructuralParameters(ComponentModel model, WiringSystemValueObject wiringSystem, MaterialValueObject material,
            RatedCurrentValueObject ratedCurrent, RatedVoltageValueObject ratedVoltage) { }
        public RoutingBusductEntity? CreateByTwoPoints(PositionValueObject start, PositionValueObject end, string familySymbolKey, ConnectorEntity rotationSourceConnector)
        {
            var id = _nextId++;
            return new EbdSstRoutingBusductEntity(new ElementIdValueObject(id), Connector(id, 1, start.X, -1), Connector(id, 2, end.X, 1),
                ComponentModel.EBD, ComponentShape.HD, familySymbolKey, new WiringSystemValueObject("3φ4W"), new MaterialValueObject("Al-Fe"),
                new RatedCurrentValueObject("600"), start.DistanceTo(end) * 304.8, RatedVoltageValueObject.Default600V);
        }
        /// <summary>
        /// Records the deleted id; the cast throws for an entity that is not a
        /// RoutingBusductEntity.
        /// </summary>
        public void Delete(IDuctEntity entity) => Deleted.Add(((RoutingBusductEntity)entity).Id.Value);
        public IDuctEntity? FindByConnector(ConnectorEntity connector) => ByConnector.GetValueOrDefault(connector);
        public RoutingBusductEntity? Create(ConnectorEntity newestSecondaryConnector, PositionValueObject end, string familySymbolKey) => throw new NotSupportedException();
        public void AdjustLength(IDuctEntity entity, PositionValueObject newEndPosition) => throw new NotSupportedException();
        public IDuctEntity? FindById(ElementIdValueObject id, int selectedConnectorIndex, WiringSystemValueObject wiringSystem,
            MaterialValueObject material, RatedCurrentValueObject ratedCurrent) => throw new NotSupportedException();
    }

    /// <summary>
    /// Created joiners take ids counting up from 2001 at the requested X. Rotate returns the same
    /// entity, and FindByConnector always returns null.
    /// </summary>
    private sealed class Joiners : IShvJoinerRepository
    {
        private long _nextId = 2001;
        public List<long> Deleted { get; } = new();

        public void SetStructuralParameters(ComponentModel model, WiringSystemValueObject wiringSystem, MaterialValueObject material,
            RatedCurrentValueObject ratedCurrent, RatedVoltageValueObject ratedVoltage) { }
        public RoutingJoinerEntity Create(PositionValueObject position, JoinerTypeEnum joinerType) => Joiner(_nextId++, joinerType, position.X);
        public RoutingJoinerEntity Rotate(RoutingJoinerEntity entity, RotationValueObject rotation) => entity;
        public void Delete(RoutingJoinerEntity entity) => Deleted.Add(entity.Id.Value);
        public RoutingJoinerEntity? FindByConnector(ConnectorEntity connector) => null;
        public RoutingJoinerEntity? FindById(ElementIdValueObject id, int selectedConnectorIndex, WiringSystemValueObject wiringSystem,
            MaterialValueObject material, RatedCurrentValueObject ratedCurrent) => throw new NotSupportedException();
        public ShvRoutingJoinerEntity ExtendArm(ShvRoutingJoinerEntity joiner, int targetConnectorIndex, double additionalLengthMm) => throw new NotSupportedException();
    }

    /// <summary>
    /// Every member throws, so any call into units fails the test that makes it.
    /// </summary>
    private sealed class Units : IShvUnitRepository
    {
        public void SetStructuralParameters(ComponentModel model, WiringSystemValueObject wiringSystem, MaterialValueObject material,
            RatedCurrentValueObject ratedCurrent, RatedVoltageValueObject ratedVoltage) => throw new NotSupportedException();
        public RoutingUnitEntity Create(RoutingJoinerEntity previousJoiner, RoutingJoinerEntity newestJoiner, PositionValueObject selectedPoint, UnitTypeEnum unitType) =>
            throw new NotSupportedException();
        public void Delete(RoutingUnitEntity entity) => throw new NotSupportedException();
        public RoutingUnitEntity FindById(ElementIdValueObject id, int selectedConnectorIndex, WiringSystemValueObject wiringSystem,
            MaterialValueObject material, RatedCurrentValueObject ratedCurrent) => throw new NotSupportedException();
        public RoutingUnitEntity FindByConnector(ConnectorEntity connector) => throw new NotSupportedException();
        public ShvRoutingUnitEntity ExtendArm(ShvRoutingUnitEntity unit, int targetConnectorIndex, double additionalLengthMm) => throw new NotSupportedException();
    }

    /// <summary>
    /// Every member throws; the tested paths must not ask the user to pick components.
    /// </summary>
    private sealed class RoutingComponents : IRoutingComponentRepository
    {
        public IRoutingComponent SelectRoutingComponent() => throw new NotSupportedException();
        public (IRoutingComponent Component, PositionValueObject PickedPosition) SelectRoutingComponentRegardlessOfConnector() => throw new NotSupportedException();
        public IReadOnlyList<IRoutingComponent> SelectRoutingComponents() => throw new NotSupportedException();
        public IRoutingComponent FindRoutingComponentRegardlessOfConnector(ElementIdValueObject elementId) => throw new NotSupportedException();
        public void SetOutdoorParameter(IRoutingComponent component, bool isOutdoor) => throw new NotSupportedException();
    }

    /// <summary>
    /// Throws, so a joint test must pass its joiner in directly rather than through the selector.
    /// </summary>
    private sealed class JoinerSelector : IJoinerSelector
    {
        public RoutingJoinerEntity SelectJoinerForRouteJoin() => throw new NotSupportedException();
    }
}
