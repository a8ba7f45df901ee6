using ObteRo.Domain.Connector;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.StretchRouting;
using Xunit;

namespace ObteRo.Tests.Infrastructure;

/// <summary>
/// The stretch path through the components on each side of the dragged run (listed from the run
/// outward), built with the shape strategies the stretch views use. The run lies on the X axis.
/// </summary>
public class StretchPathBuilderTests
{
    private static readonly DirectionValueObject Drag = new(0, 5, 0);
    private readonly StretchPathBuilder _builder = new(new StretchConnectionPointStrategyFactory());

    // A PJ keeps its own point and gains the moved one; a joiner moves; the far ends stay.
    [Fact]
    public void SingleRunPathMovesTheNearComponentsAndKeepsTheFarEnds()
    {
        var path = _builder.BuildPath(
            new[] { Component(ComponentShape.PJ, P(10, 0, 0)), Component(ComponentShape.JB, P(0, 0, 0)) },
            new[] { Component(ComponentShape.FT, P(20, 0, 0)), Component(ComponentShape.JB, P(30, 0, 0)) },
            Drag);

        AssertPath(path.Points, P(0, 0, 0), P(10, 0, 0), P(10, 5, 0), P(20, 5, 0), P(30, 0, 0));
    }

    // Two runs joined at x=15: the joiner between moves with the drag, unless the first run is
    // parallel to the drag, when it becomes the upstream side's near component.
    [Theory]
    [InlineData(false, 5)]
    [InlineData(true, 0)]
    public void JoinerBetweenRunsMovesOrJoinsTheParallelSide(bool isUpstreamParallel, double upstreamJoinerY)
    {
        var path = _builder.BuildPath(
            new[] { Component(ComponentShape.TE, P(10, 0, 0)), Component(ComponentShape.JB, P(0, 0, 0)) },
            new[] { Component(ComponentShape.TE, P(20, 0, 0)), Component(ComponentShape.JB, P(30, 0, 0)) },
            Drag,
            new[] { Component(ComponentShape.TE, P(15, 0, 0)) },
            isUpstreamParallel);

        AssertPath(path.Points, P(0, 0, 0), P(10, upstreamJoinerY, 0), P(15, 5, 0), P(20, 5, 0), P(30, 0, 0));
    }

    // The upstream run comes down the Y axis to the joiner at x=10; the drag (+5 along Y) passes
    // over its PJ (JOINT on SHV) at y=2, which drops out instead of making the path turn back.
    [Theory]
    [InlineData(ComponentShape.PJ, ComponentShape.TE)]
    [InlineData(ComponentShape.JOINT, ComponentShape.HL)]
    public void PjTheDragPassesOverDropsOutOfThePath(ComponentShape joint, ComponentShape elbow)
    {
        var path = _builder.BuildPath(
            new[] { Component(elbow, P(10, 0, 0)), Component(joint, P(10, 2, 0)), Component(ComponentShape.JB, P(10, 8, 0)) },
            new[] { Component(ComponentShape.FT, P(20, 0, 0)), Component(ComponentShape.JB, P(30, 0, 0)) },
            Drag);

        AssertPath(path.Points, P(10, 8, 0), P(10, 5, 0), P(20, 5, 0), P(30, 0, 0));
    }

    // An offset unit at x=10 (ends at (9,0,0) and (11,2,0)) is turned at the points where its
    // connector lines meet the line through its position, not at its connector origins.
    [Theory]
    [InlineData(ComponentShape.HZ, 0, 1, 0)]
    [InlineData(ComponentShape.LL, 0, 1, 0)]
    [InlineData(ComponentShape.VZ, 0, 0, 1)]
    [InlineData(ComponentShape.HZU, 0, 1, 0)]
    [InlineData(ComponentShape.VZU, 0, 0, 1)]
    [InlineData(ComponentShape.HLVLUL, 0, 1, 0)]
    [InlineData(ComponentShape.HLVLR, 0, 1, 0)]
    public void OffsetUnitTurnsAtItsConnectorLineIntersections(ComponentShape shape, double nx, double ny, double nz)
    {
        var normal = new DirectionValueObject(nx, ny, nz);
        var unit = Component(shape, P(10, 1, 0),
            Connector(P(9, 0, 0), -1, normal), Connector(P(11, 2, 0), 1, normal));

        var path = _builder.BuildPath(
            new[] { unit, Component(ComponentShape.JB, P(0, 0, 0)) },
            new[] { Component(ComponentShape.FT, P(20, 2, 0)), Component(ComponentShape.JB, P(30, 2, 0)) },
            new DirectionValueObject(0, 0, 3));

        AssertPath(path.Points, P(0, 0, 0), P(10, 0, 0), P(10, 2, 3), P(20, 2, 3), P(30, 2, 0));
    }

    private static PositionValueObject P(double x, double y, double z) => new(x, y, z);

    private static ConnectorEntity Connector(PositionValueObject origin, int side, DirectionValueObject? normal = null) =>
        new(new ElementIdValueObject(1), side < 0 ? 1 : 2, origin, new DirectionValueObject(side, 0, 0), normal ?? new DirectionValueObject(0, 0, 1));

    private static ConnectorComponentEntityBase Component(
        ComponentShape shape, PositionValueObject position, ConnectorEntity? primary = null, ConnectorEntity? secondary = null) =>
        new EbdSstRoutingJoinerEntity(
            new ElementIdValueObject(1), JoinerTypeEnum.PJ, position,
            primary ?? Connector(position, -1), secondary ?? Connector(position, 1),
            ComponentModel.EBD, shape, "EBD", new WiringSystemValueObject("3φ3W"), new MaterialValueObject("Al-Fe"),
            new RatedCurrentValueObject("1000"), RatedVoltageValueObject.Default600V);

    private static void AssertPath(IReadOnlyList<PositionValueObject> actual, params PositionValueObject[] expected)
    {
        Assert.Equal(expected.Length, actual.Count);
        for (var i = 0; i < expected.Length; i++)
            Assert.True(expected[i].DistanceTo(actual[i]) < 1e-9, $"point {i}: expected {expected[i]}, got {actual[i]}");
    }
}
