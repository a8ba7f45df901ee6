using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.StructuralComponent;
using Xunit;

namespace ObteRo.Tests.Domain;

public class JoinerTests
{
    // Connector at the origin pointing along +X with its plane normal along +Z, so the side axis
    // (direction x normal) is -Y.
    private static readonly ConnectorEntity Connector = new(
        new ElementIdValueObject(1), 1, new PositionValueObject(0, 0, 0),
        new DirectionValueObject(1, 0, 0), new DirectionValueObject(0, 0, 1));

    [Theory]
    [InlineData(0, 0, 5, ComponentModel.EBD, JoinerTypeEnum.HLJ)]
    [InlineData(0, -5, 0, ComponentModel.SST, JoinerTypeEnum.VLJ)]
    [InlineData(5, 0, 0, ComponentModel.EBD, JoinerTypeEnum.PJ)]
    [InlineData(5, 0, 0, ComponentModel.SHV, JoinerTypeEnum.Joint)]
    public void JoinerTypeFollowsTheConnectorAxisFacingTheTarget(double x, double y, double z, ComponentModel model, JoinerTypeEnum expected)
    {
        Assert.Equal(expected, JoinerTypeDeterminationService.DetermineJoinerType(Connector, new PositionValueObject(x, y, z), model));
    }

    [Fact]
    public void DiagonalTargetHasNoJoinerType()
    {
        Assert.Throws<InvalidOperationException>(() =>
            JoinerTypeDeterminationService.DetermineJoinerType(Connector, new PositionValueObject(5, 5, 0), ComponentModel.EBD));
    }

    [Theory]
    [InlineData(JoinerTypeEnum.Joint, ComponentModel.SHV, true)]
    [InlineData(JoinerTypeEnum.Joint, ComponentModel.EBD, false)]
    [InlineData(JoinerTypeEnum.PJ, ComponentModel.SHV, false)]
    public void OnlyShvJointPreservesRoll(JoinerTypeEnum type, ComponentModel model, bool expected)
    {
        Assert.Equal(expected, JoinerTypeDeterminationService.RequiresPreserveRoll(type, model));
    }

    // The joiner primary must face against the source direction (+X): already facing -X needs
    // nothing, +Y turns 90 degrees about +Z, and +X turns half round about a perpendicular axis.
    [Theory]
    [InlineData(-1, 0, 0, null, 0, 0, 0)]
    [InlineData(0, 1, 0, Math.PI / 2, 0, 0, 1)]
    [InlineData(1, 0, 0, Math.PI, 0, 0, 1)]
    public void PrimaryRotationTurnsJoinerToFaceTheSource(double x, double y, double z, double? angle, double ax, double ay, double az)
    {
        var rotation = JoinerRotationCalculationService.CalculatePrimaryRotation(
            new DirectionValueObject(1, 0, 0), new DirectionValueObject(x, y, z));

        AssertRotation(angle, new DirectionValueObject(ax, ay, az), rotation);
    }

    // PJ, TF or a preserved roll twist the joiner basis Y (+Z) onto the source basis Y (+Y);
    // other types twist the joiner secondary direction (+Y) onto the target (+Z). The twist is
    // about the incoming axis -X and its sign follows the turn.
    [Theory]
    [InlineData(JoinerTypeEnum.PJ, false, 0, 0, 1, Math.PI / 2)]
    [InlineData(JoinerTypeEnum.TF, false, 0, 0, 1, Math.PI / 2)]
    [InlineData(JoinerTypeEnum.HLJ, true, 0, 0, 1, Math.PI / 2)]
    [InlineData(JoinerTypeEnum.HLJ, false, 0, 0, 1, -Math.PI / 2)]
    [InlineData(JoinerTypeEnum.VLJ, false, 0, 1, 0, null)]
    public void SecondaryRotationTwistsAboutTheIncomingAxis(JoinerTypeEnum type, bool preserveRoll, double tx, double ty, double tz, double? angle)
    {
        var rotation = JoinerRotationCalculationService.CalculateSecondaryRotation(
            new DirectionValueObject(1, 0, 0),
            new DirectionValueObject(0, 1, 0),
            new DirectionValueObject(0, 1, 0),
            new DirectionValueObject(0, 0, 1),
            new DirectionValueObject(tx, ty, tz),
            type,
            preserveRoll);

        AssertRotation(angle, new DirectionValueObject(-1, 0, 0), rotation);
    }

    // Only a starting TF that points away from the route is turned half round.
    [Theory]
    [InlineData(JoinerTypeEnum.TF, -1, true)]
    [InlineData(JoinerTypeEnum.TF, 1, false)]
    [InlineData(JoinerTypeEnum.PJ, -1, false)]
    public void StartingTfIsTurnedHalfRoundTowardTheRoute(JoinerTypeEnum type, double desiredX, bool expectHalfTurn)
    {
        var rotation = JoinerRotationCalculationService.ResolveStartingJoinerDirectionAdjustment(
            type, new DirectionValueObject(1, 0, 0), new DirectionValueObject(0, 0, 1), new DirectionValueObject(desiredX, 0, 0));

        AssertRotation(expectHalfTurn ? Math.PI : null, new DirectionValueObject(0, -1, 0), rotation);
    }

    private static void AssertRotation(double? angle, DirectionValueObject axis, RotationValueObject? rotation)
    {
        Assert.Equal(angle.HasValue, rotation is not null);
        if (rotation is null)
        {
            return;
        }

        Assert.Equal(angle!.Value, rotation.AngleRadians, 9);
        Assert.True(rotation.Axis.IsAlmostEqualTo(axis), $"axis ({rotation.Axis.X}, {rotation.Axis.Y}, {rotation.Axis.Z})");
    }
}
