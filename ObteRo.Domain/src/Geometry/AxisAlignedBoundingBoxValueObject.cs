/*
 * Holds an immutable axis-aligned box and answers geometric queries about other boxes, lines and
 * points. The constructor enforces Min <= Max on every axis. Intersects is the closed-interval
 * overlap test, and TryIntersect reuses it before taking the inner corners; TryMerge folds any
 * number of boxes into one enclosing box. The line and projection checks work in the XY plane or
 * along a horizontal direction supplied by the caller, and treat Z separately. Every query reads
 * only Min and Max and returns a flag, a ratio or a new box, so no state carries between calls.
 */
using System;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Geometry;

/// <summary>
/// 軸平行バウンディングボックス (AABB)。Revitの BoundingBoxXYZ 相当の値。
/// </summary>
public sealed record AxisAlignedBoundingBoxValueObject
{
    /// <summary>
    /// Lower corner of the box; because the constructor guarantees Min &lt;= Max per axis, lengths
    /// computed as Max minus Min are never negative.
    /// </summary>
    public PositionValueObject Min { get; }
    public PositionValueObject Max { get; }

    /// <summary>中心座標。</summary>
    public PositionValueObject Center => new(
        (Min.X + Max.X) / 2.0,
        (Min.Y + Max.Y) / 2.0,
        (Min.Z + Max.Z) / 2.0);

    public AxisAlignedBoundingBoxValueObject(PositionValueObject min, PositionValueObject max)
    {
        ArgumentNullException.ThrowIfNull(min);
        ArgumentNullException.ThrowIfNull(max);
        // A flat box is allowed: min.X 5 with max.X 5 passes, while min.X 6 with max.X 5 throws.
        if (min.X > max.X || min.Y > max.Y || min.Z > max.Z)
        {
            throw new ArgumentOutOfRangeException(nameof(min), "最小座標は最大座標以下である必要があります。");
        }

        Min = min;
        Max = max;
    }

    /// <summary>
    /// バウンディングボックスが交差するかを判定する（境界で接触する場合も true）。
    /// </summary>
    public bool Intersects(AxisAlignedBoundingBoxValueObject other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Overlap is tested on closed intervals, so X ranges [0,1] and [1,2] share the face x = 1
        // and count as intersecting.
        return Min.X <= other.Max.X && Max.X >= other.Min.X &&
               Min.Y <= other.Max.Y && Max.Y >= other.Min.Y &&
               Min.Z <= other.Max.Z && Max.Z >= other.Min.Z;
    }

    /// <summary>
    /// 2つのバウンディングボックスの交差部分バウンディングボックスを算出する。
    /// 交差しない場合はnullを返す。
    /// </summary>
    public AxisAlignedBoundingBoxValueObject TryIntersect(AxisAlignedBoundingBoxValueObject other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Checking overlap first keeps the constructor call below from receiving inverted corners
        // and throwing.
        if (!Intersects(other))
        {
            return null;
        }

        // The overlap takes the larger of the two minima and the smaller of the two maxima on each
        // axis; for example, X ranges [0,4] and [2,6] give [2,4].
        var min = new PositionValueObject(
            Math.Max(Min.X, other.Min.X),
            Math.Max(Min.Y, other.Min.Y),
            Math.Max(Min.Z, other.Min.Z));
        var max = new PositionValueObject(
            Math.Min(Max.X, other.Max.X),
            Math.Min(Max.Y, other.Max.Y),
            Math.Min(Max.Z, other.Max.Z));

        if (min.X > max.X || min.Y > max.Y || min.Z > max.Z)
        {
            return null;
        }

        return new AxisAlignedBoundingBoxValueObject(min, max);
    }

    /// <summary>
    /// 直線がバウンディングボックスのXY平面投影矩形に交差するかを判定する純粋関数。
    /// 標準のスラブ法による直線–矩形交差判定。
    /// </summary>
    /// <param name="origin">直線上の点</param>
    /// <param name="direction">直線の方向ベクトル</param>
    /// <returns>直線がBBのXY平面投影矩形に交差する場合はtrue、しない場合は false。</returns>
    public bool IntersectsHorizontalLine(PositionValueObject origin, DirectionValueObject direction)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(direction);

        // Only X and Y are read, so the Z parts of origin and direction and the box's Z range play
        // no part, and the line is unbounded in both directions.
        var p0X = origin.X;
        var p0Y = origin.Y;
        var dirX = direction.X;
        var dirY = direction.Y;

        // tNear and tFar bound the parameter range in which the line lies inside every slab
        // processed so far; the infinities mean no constraint yet.
        var tNear = double.NegativeInfinity;
        var tFar = double.PositiveInfinity;

        // X軸スラブ
        if (Math.Abs(dirX) > 1e-6)
        {
            // t1 and t2 are the parameters where the line crosses the two X planes, and Min and
            // Max order them for either sign of the direction; origin x 0, dirX 2 and box X [4,8]
            // give t1 2 and t2 4.
            var t1 = (Min.X - p0X) / dirX;
            var t2 = (Max.X - p0X) / dirX;
            tNear = Math.Max(tNear, Math.Min(t1, t2));
            tFar = Math.Min(tFar, Math.Max(t1, t2));
        }
        else if (p0X < Min.X - 1e-6 || p0X > Max.X + 1e-6)
        {
            // When dirX is within 1e-6 of zero the line never crosses the X planes, so it misses
            // unless origin X already lies within the X range widened by 1e-6.
            return false;
        }

        // Y軸スラブ
        if (Math.Abs(dirY) > 1e-6)
        {
            var t1 = (Min.Y - p0Y) / dirY;
            var t2 = (Max.Y - p0Y) / dirY;
            tNear = Math.Max(tNear, Math.Min(t1, t2));
            tFar = Math.Min(tFar, Math.Max(t1, t2));
        }
        else if (p0Y < Min.Y - 1e-6 || p0Y > Max.Y + 1e-6)
        {
            // The same parallel case for Y: with no Y movement, the origin must already lie within
            // the widened Y range.
            return false;
        }

        // The slabs overlap when the latest entry does not exceed the earliest exit, with 1e-6 of
        // slack for grazing lines; when both direction components are near zero, tNear stays at
        // minus infinity, so the result is true once both origin checks pass.
        return tNear <= tFar + 1e-6;
    }

    /// <summary>
    /// 方向ベクトル上へ射影したバウンディングボックス中心と直線上の点との距離が
    /// 許容値以内かを判定する。
    /// </summary>
    /// <param name="origin">直線上の点</param>
    /// <param name="direction">直線の方向ベクトル</param>
    /// <param name="maxDistance">方向ベクトル上での距離の許容値</param>
    public bool IsCenterProjectionWithinDistance(PositionValueObject origin, DirectionValueObject direction, double maxDistance)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(direction);

        var centerD = Center.DotProduct(direction);
        var pointD = origin.DotProduct(direction);
        // The two dot products are compared as an absolute difference, so lying ahead of or behind
        // origin counts the same, and a negative maxDistance always gives false.
        return Math.Abs(centerD - pointD) <= maxDistance;
    }

    /// <summary>
    /// 方向ベクトルに直交する水平方向へ射影した両バウンディングボックスの区間が幅方向で重なり、
    /// かつ高さ方向（Z）の区間が交差するかを判定する。
    /// </summary>
    public bool IntersectsPerpendicularProjection(
        AxisAlignedBoundingBoxValueObject other,
        DirectionValueObject direction,
        double widthTolerance = 1e-6,
        double heightTolerance = 1e-6)
    {
        ArgumentNullException.ThrowIfNull(other);
        ArgumentNullException.ThrowIfNull(direction);

        // 方向ベクトル(dx,dy)に対する直交方向ベクトル (-dy, dx)。
        var perpX = -direction.Y;
        var perpY = direction.X;

        // perp方向への両バウンディングボックスの射影区間を比較する。
        var (thisMin, thisMax) = ProjectOntoHorizontalAxis(this, perpX, perpY);
        // For direction (1,0) the cross axis is (0,1), so both intervals are simply Y ranges, and
        // boxes far apart along the direction itself still pass.
        var (otherMin, otherMax) = ProjectOntoHorizontalAxis(other, perpX, perpY);

        // 射影幅が交差すること（軸方向には絞らない）。
        if (thisMax + widthTolerance < otherMin || otherMax + widthTolerance < thisMin)
        {
            // A gap fails only when it exceeds widthTolerance; this box at [0,1] and the other at
            // [1.0000005,2] leave a gap of 5e-7, which passes the default of 1e-6.
            return false;
        }

        // 高さ方向: heightTolerance分の許容を含めてZ区間が交差するか。
        return Min.Z <= other.Max.Z + heightTolerance && Max.Z + heightTolerance >= other.Min.Z;
    }

    /// <summary>
    /// バウンディングボックスを水平ベクトル(dx,dy)へ射影した区間(min, max)を求める。
    /// </summary>
    private static (double min, double max) ProjectOntoHorizontalAxis(
        AxisAlignedBoundingBoxValueObject bb, double dx, double dy)
    {
        // Dot product of a corner (x, y) with (dx, dy); the axis is not normalized here, so the
        // interval scales with its length.
        double corner(double x, double y) => x * dx + y * dy;

        // 符号に応じて極大/極小の角を選べば上下限が即算できる。
        var pmin = corner(dx >= 0 ? bb.Min.X : bb.Max.X, dy >= 0 ? bb.Min.Y : bb.Max.Y);
        // Corners are chosen per axis by sign: with dx -1, dy 0 and X range [2,5], pmin uses Max.X
        // to give -5 and pmax uses Min.X to give -2, so pmin <= pmax holds for any sign.
        var pmax = corner(dx >= 0 ? bb.Max.X : bb.Min.X, dy >= 0 ? bb.Max.Y : bb.Min.Y);
        return (pmin, pmax);
    }

    /// <summary>
    /// 複数のバウンディングボックスを統合したバウンディングボックスを返す。
    /// 空なら null。
    /// </summary>
    public static AxisAlignedBoundingBoxValueObject TryMerge(
        System.Collections.Generic.IEnumerable<AxisAlignedBoundingBoxValueObject> boxes)
    {
        ArgumentNullException.ThrowIfNull(boxes);

        // Starting each bound at the opposite extreme lets the first box set every bound, and
        // later boxes can only widen them.
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var minZ = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        var maxZ = double.MinValue;
        var any = false;

        // Each box already satisfies Min <= Max, so the merged minimum never exceeds the merged
        // maximum; a null element fails when its Min is read.
        foreach (var box in boxes)
        {
            minX = Math.Min(minX, box.Min.X);
            minY = Math.Min(minY, box.Min.Y);
            minZ = Math.Min(minZ, box.Min.Z);
            maxX = Math.Max(maxX, box.Max.X);
            maxY = Math.Max(maxY, box.Max.Y);
            maxZ = Math.Max(maxZ, box.Max.Z);
            any = true;
        }

        // An empty sequence returns null rather than a box built from the starting extremes, which
        // would break Min <= Max and throw.
        if (!any)
        {
            return null;
        }

        return new AxisAlignedBoundingBoxValueObject(
            new PositionValueObject(minX, minY, minZ),
            new PositionValueObject(maxX, maxY, maxZ));
    }

    /// <summary>
    /// バウンディングボックスの最も長い軸上での <paramref name="point"/> の位置比 [0.0, 1.0] を返す。
    /// <paramref name="distanceSquared"/> には、最長軸方向は区間へclampした点との差、
    /// 他軸方向は中心との差による距離の二乗和を返す。
    /// </summary>
    public double ProjectRatioOnLongestAxis(PositionValueObject point, out double distanceSquared)
    {
        ArgumentNullException.ThrowIfNull(point);

        // Ties favour X over Y over Z, so a cube is measured along X.
        var xLength = Max.X - Min.X;
        var yLength = Max.Y - Min.Y;
        var zLength = Max.Z - Min.Z;
        var center = Center;

        if (xLength >= yLength && xLength >= zLength)
        {
            // Below 1e-9 all three lengths are tiny, so the ratio falls back to 0 instead of
            // dividing by zero; with X [0,10] and point.X 12, the raw ratio is 1.2, the ratio is
            // 1, clampedX is 10, and the distance term is 2.
            var rawRatio = xLength < 1e-9 ? 0.0 : (point.X - Min.X) / xLength;
            var ratio = Math.Clamp(rawRatio, 0.0, 1.0);
            var clampedX = Min.X + ratio * xLength;
            // The cross-axis terms are measured from the centre, not the nearest face, so a point
            // inside the box but off its centre line still gets a nonzero distance.
            var dy = point.Y - center.Y;
            var dz = point.Z - center.Z;
            var dclampX = point.X - clampedX;
            distanceSquared = dclampX * dclampX + dy * dy + dz * dz;
            return ratio;
        }

        if (yLength >= zLength)
        {
            var rawRatio = yLength < 1e-9 ? 0.0 : (point.Y - Min.Y) / yLength;
            var ratio = Math.Clamp(rawRatio, 0.0, 1.0);
            var clampedY = Min.Y + ratio * yLength;
            var dx = point.X - center.X;
            var dz = point.Z - center.Z;
            var dclampY = point.Y - clampedY;
            distanceSquared = dx * dx + dclampY * dclampY + dz * dz;
            return ratio;
        }

        {
            // Reached only when Z is strictly longer than both X and Y.
            var rawRatio = zLength < 1e-9 ? 0.0 : (point.Z - Min.Z) / zLength;
            var ratio = Math.Clamp(rawRatio, 0.0, 1.0);
            var clampedZ = Min.Z + ratio * zLength;
            var dx = point.X - center.X;
            var dy = point.Y - center.Y;
            var dclampZ = point.Z - clampedZ;
            distanceSquared = dx * dx + dy * dy + dclampZ * dclampZ;
            return ratio;
        }
    }
}
