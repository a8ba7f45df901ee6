/*
 * Finds where two infinite lines meet by computing the closest point on each line and accepting
 * them only when they nearly coincide.
 */
using System;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Geometry;

/// <summary>
/// 2本の直線の交点を求めるドメインサービス。
/// </summary>
public sealed class LineIntersectionDomainService
{
    /// <summary>
    /// 2本の直線の交点を返す。平行・ねじれ（最近接点間の距離が LengthTolerance 以上）の場合は null。
    /// </summary>
    public PositionValueObject? GetIntersection(LineValueObject line1, LineValueObject line2)
    {
        ArgumentNullException.ThrowIfNull(line1);
        ArgumentNullException.ThrowIfNull(line2);

        var d1 = line1.Direction;
        var d2 = line2.Direction;
        var cross = d1.CrossProduct(d2);
        var crossSquared = cross.DotProduct(cross);
        // A near-zero squared cross product means the directions are parallel, so the lines have
        // no single meeting point.
        if (crossSquared <= UnitConstants.NearZeroTolerance)
        {
            return null;
        }

        var between = new DirectionValueObject(
            line2.Origin.X - line1.Origin.X,
            line2.Origin.Y - line1.Origin.Y,
            line2.Origin.Z - line1.Origin.Z);
        // Parameters of the closest points on each line.
        var t1 = between.CrossProduct(d2).DotProduct(cross) / crossSquared;
        var t2 = between.CrossProduct(d1).DotProduct(cross) / crossSquared;

        var point1 = line1.Origin.MoveInDirection(d1, t1);
        var point2 = line2.Origin.MoveInDirection(d2, t2);
        // Skew lines whose closest points are at least the length tolerance apart return null.
        if (point1.DistanceTo(point2) >= UnitConstants.LengthTolerance)
        {
            return null;
        }

        // Returning point1 puts the result exactly on line1 and within the tolerance of line2.
        return point1;
    }
}
