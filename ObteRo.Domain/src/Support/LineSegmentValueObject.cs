/*
 * Line segment between two required points. It can tell whether it has collapsed to a point and
 * can project any point onto itself, clamped to its ends, reporting how far the point lies from
 * that spot.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

/// <summary>
/// 始点と終点で表す線分。
/// </summary>
public sealed record LineSegmentValueObject
{
    public PositionValueObject Start { get; }
    public PositionValueObject End { get; }

    public LineSegmentValueObject(PositionValueObject start, PositionValueObject end)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(end);
        Start = start;
        End = end;
    }

    /// <summary>
    /// 長さが1e-9未満（点）の線分かを判定する。
    /// </summary>
    public bool IsDegenerate() => Start.DistanceTo(End) < 1e-9;

    /// <summary>
    /// 線分上での <paramref name="point"/> の射影位置比 [0.0, 1.0] を返す。
    /// <paramref name="distanceSquared"/> には、区間へclampした射影点との距離の二乗を返す
    /// （AxisAlignedBoundingBoxValueObject.ProjectRatioOnLongestAxis と同じ尺度）。
    /// </summary>
    public double ProjectRatio(PositionValueObject point, out double distanceSquared)
    {
        ArgumentNullException.ThrowIfNull(point);

        var dx = End.X - Start.X;
        var dy = End.Y - Start.Y;
        var dz = End.Z - Start.Z;
        var lengthSquared = dx * dx + dy * dy + dz * dz;
        // lengthSquared below 1e-18 corresponds to a length under 1e-9, the same limit as
        // IsDegenerate. Such a segment projects every point to ratio 0, which avoids dividing by
        // near zero.
        var rawRatio = lengthSquared < 1e-18
            ? 0.0
            : ((point.X - Start.X) * dx + (point.Y - Start.Y) * dy + (point.Z - Start.Z) * dz) / lengthSquared;
        // Example: Start (0,0,0), End (10,0,0) and point (15,3,0) give a raw ratio of 1.5, clamped
        // to 1.0. The nearest spot is then End, with ex = 5 and ey = 3, so distanceSquared is 34.
        var ratio = Math.Clamp(rawRatio, 0.0, 1.0);

        var ex = point.X - (Start.X + ratio * dx);
        var ey = point.Y - (Start.Y + ratio * dy);
        var ez = point.Z - (Start.Z + ratio * dz);
        distanceSquared = ex * ex + ey * ey + ez * ez;
        return ratio;
    }
}
