/*
 * Static helpers that treat a direction or a position as three per-axis values selected by
 * StretchAxis. TryGetSingleStretchAxis maps an axis-aligned direction to its axis. The other
 * helpers read, replace or compare one coordinate, and test whether two points form a segment
 * along an axis and how long it is on that axis. Every axis switch throws
 * ArgumentOutOfRangeException for a StretchAxis value other than X, Y or Z.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.StretchRouting;

internal static class StretchAxisDomainService
{
    public static StretchAxis? TryGetSingleStretchAxis(DirectionValueObject direction)
    {
        ArgumentNullException.ThrowIfNull(direction);

        // A component counts only if its magnitude exceeds 1e-9, and sign is ignored; for example,
        // (0, -1, 1e-12) yields Y.
        const double tolerance = 1e-9;
        bool hasX = Math.Abs(direction.X) > tolerance;
        bool hasY = Math.Abs(direction.Y) > tolerance;
        bool hasZ = Math.Abs(direction.Z) > tolerance;

        if (hasX && !hasY && !hasZ)
        {
            return StretchAxis.X;
        }

        if (!hasX && hasY && !hasZ)
        {
            return StretchAxis.Y;
        }

        if (!hasX && !hasY && hasZ)
        {
            return StretchAxis.Z;
        }

        // Diagonal directions and the zero vector both give null.
        return null;
    }

    /// <summary>
    /// Returns the two remaining axes in X, Y, Z order; for example, Y gives [X, Z].
    /// </summary>
    public static IReadOnlyList<StretchAxis> GetOrthogonalAxes(StretchAxis stretchAxis)
    {
        return stretchAxis switch
        {
            StretchAxis.X => [StretchAxis.Y, StretchAxis.Z],
            StretchAxis.Y => [StretchAxis.X, StretchAxis.Z],
            StretchAxis.Z => [StretchAxis.X, StretchAxis.Y],
            _ => throw new ArgumentOutOfRangeException(nameof(stretchAxis), stretchAxis, null),
        };
    }

    public static double GetAxisValue(DirectionValueObject direction, StretchAxis axis)
    {
        ArgumentNullException.ThrowIfNull(direction);

        return axis switch
        {
            StretchAxis.X => direction.X,
            StretchAxis.Y => direction.Y,
            StretchAxis.Z => direction.Z,
            _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, null),
        };
    }

    public static double GetAxisValue(PositionValueObject point, StretchAxis axis)
    {
        ArgumentNullException.ThrowIfNull(point);

        return axis switch
        {
            StretchAxis.X => point.X,
            StretchAxis.Y => point.Y,
            StretchAxis.Z => point.Z,
            _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, null),
        };
    }

    /// <summary>
    /// Builds a new position with one coordinate replaced and takes the other two from point.
    /// </summary>
    public static PositionValueObject SetAxisValue(PositionValueObject point, StretchAxis axis, double axisValue)
    {
        ArgumentNullException.ThrowIfNull(point);

        return axis switch
        {
            StretchAxis.X => new PositionValueObject(axisValue, point.Y, point.Z),
            StretchAxis.Y => new PositionValueObject(point.X, axisValue, point.Z),
            StretchAxis.Z => new PositionValueObject(point.X, point.Y, axisValue),
            _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, null),
        };
    }

    public static bool IsSegmentAlongAxis(PositionValueObject first, PositionValueObject second, StretchAxis axis)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);

        // A segment runs along an axis when its other two coordinates differ by at most 1e-9. Two
        // coincident points therefore count as along every axis.
        const double tolerance = 1e-9;
        return axis switch
        {
            StretchAxis.X => Math.Abs(first.Y - second.Y) <= tolerance && Math.Abs(first.Z - second.Z) <= tolerance,
            StretchAxis.Y => Math.Abs(first.X - second.X) <= tolerance && Math.Abs(first.Z - second.Z) <= tolerance,
            StretchAxis.Z => Math.Abs(first.X - second.X) <= tolerance && Math.Abs(first.Y - second.Y) <= tolerance,
            _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, null),
        };
    }

    public static bool IsShortSegmentAlongAxis(PositionValueObject first, PositionValueObject second, StretchAxis axis, double thresholdFt)
    {
        // The threshold is inclusive and is compared in coordinate units; for example, (0,0,0) to
        // (2,0,0) with threshold 2 on X counts as short.
        return IsSegmentAlongAxis(first, second, axis)
            && GetAxisDistance(first, second, axis) <= thresholdFt;
    }

    /// <summary>
    /// Only the chosen axis contributes; offsets on the other two axes are ignored.
    /// </summary>
    public static double GetAxisDistance(PositionValueObject first, PositionValueObject second, StretchAxis axis)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);

        return axis switch
        {
            StretchAxis.X => Math.Abs(first.X - second.X),
            StretchAxis.Y => Math.Abs(first.Y - second.Y),
            StretchAxis.Z => Math.Abs(first.Z - second.Z),
            _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, null),
        };
    }
}
