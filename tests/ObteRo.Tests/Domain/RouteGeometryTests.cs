using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using Xunit;

namespace ObteRo.Tests.Domain;

public class RouteGeometryTests
{
    // Lengths are entered in mm and kept in feet; blank and non-positive entries are dropped.
    [Fact]
    public void SplitLengthsParseMillimetresToFeet()
    {
        var lengths = new SplitLengthsValueObject(" 609.6, 0, , -5, 304.8 ");

        Assert.Equal(new[] { 2.0, 1.0 }, lengths.LengthsInFeet.Select(l => Math.Round(l, 9)));
    }

    [Theory]
    [InlineData(" ", typeof(ArgumentException))]
    [InlineData("0,-1", typeof(ArgumentException))]
    [InlineData("1000,abc", typeof(FormatException))]
    public void SplitLengthsRejectUnusableInput(string input, Type exceptionType)
    {
        Assert.Throws(exceptionType, () => new SplitLengthsValueObject(input));
    }

    // The lengths repeat until the rest fits; only the first piece needs no PJ.
    [Fact]
    public void RepeatingSplitCyclesThroughTheLengths()
    {
        var segments = new SplitLengthsValueObject("609.6,304.8").CalculateSegments(
            new PositionValueObject(0, 0, 0), new PositionValueObject(5, 0, 0));

        Assert.Equal(new[] { 2.0, 1.0, 2.0 }, segments.Select(s => Math.Round(s.GetLength(), 9)));
        Assert.Equal(new[] { false, true, true }, segments.Select(s => s.RequiresPJ));
    }

    // Split once uses each length at most once and measures from the end nearer the reference.
    [Theory]
    [InlineData(1.0, new[] { 2.0, 3.0, 5.0 })]
    [InlineData(9.0, new[] { 5.0, 3.0, 2.0 })]
    public void SplitOnceMeasuresFromTheNearerEnd(double referenceX, double[] expected)
    {
        var segments = new SplitLengthsValueObject("609.6,914.4").CalculateSegments(
            new PositionValueObject(0, 0, 0), new PositionValueObject(10, 0, 0), splitOnce: true,
            referencePosition: new PositionValueObject(referenceX, 0, 0));

        Assert.Equal(expected, segments.Select(s => Math.Round(s.GetLength(), 9)));
    }

    // One bend meets where the two connector lines cross; a twistless double bend turns at the
    // midpoints between the offset runs.
    [Fact]
    public void FillPathsBendWhereTheConnectorLinesMeet()
    {
        var start = Connector(0, 0, 0, 1, 0, 0);

        var oneBend = FillRouteDomainService.CalculateOneBendPath(start, Connector(5, 5, 0, 0, -1, 0));
        var twistless = FillRouteDomainService.CalculateTwoBendTwistlessPath(start, Connector(10, 4, 0, -1, 0, 0));

        Assert.Equal(new PositionValueObject(5, 0, 0), oneBend[1]);
        Assert.Equal(new[] { new PositionValueObject(5, 0, 0), new PositionValueObject(5, 4, 0) }, twistless.Skip(1).Take(2));
    }

    private static ConnectorEntity Connector(double x, double y, double z, double dx, double dy, double dz) =>
        new(new ElementIdValueObject(1), 1, new PositionValueObject(x, y, z), new DirectionValueObject(dx, dy, dz), new DirectionValueObject(0, 0, 1));
}
