/*
 * Wraps an ordered point list as a stretch path with nullable start and end accessors.
 * AdjustEndSegmentLength returns a copy whose last segment keeps its direction but has a new
 * length, or this same instance when that is not possible.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.StretchRouting;

/// <summary>
/// 経由点と最終変化点から構成される伸縮パス。
/// </summary>
public sealed class StretchPathValueObject
{
    /// <summary>
    /// Lower bound for both the requested length and the current last-segment length.
    /// </summary>
    private const double LengthTolerance = 1e-09;

    /// <param name="points">パスの座標列。</param>
    public StretchPathValueObject(IReadOnlyList<PositionValueObject> points)
    {
        ArgumentNullException.ThrowIfNull(points);

        // The list is stored without copying.
        Points = points;
    }

    /// <summary>パスの座標。</summary>
    public IReadOnlyList<PositionValueObject> Points { get; }

    /// <summary>始点と終点が存在するパスとして有効かどうか。</summary>
    public bool IsValid => Points.Count >= 2;

    /// <summary>始点。</summary>
    public PositionValueObject? Start => Points.Count > 0 ? Points[0] : null;

    /// <summary>終点。</summary>
    public PositionValueObject? End => Points.Count > 0 ? Points[^1] : null;

    /// <summary>
    /// 直前点から終点への直線方向を保ったまま、終点までの線分長だけを変更したパスを返す。
    /// </summary>
    public StretchPathValueObject AdjustEndSegmentLength(double lengthFeet)
    {
        // Returns this instance when there are fewer than two points or the length is
        // non-positive, so a zero length cannot collapse the end onto the previous point.
        if (this.Points.Count < 2 || lengthFeet <= LengthTolerance)
        {
            return this;
        }

        PositionValueObject previous = this.Points[^2];
        PositionValueObject end = this.Points[^1];

        double directionX = end.X - previous.X;
        double directionY = end.Y - previous.Y;
        double directionZ = end.Z - previous.Z;
        double sourceLength = Math.Sqrt((directionX * directionX) + (directionY * directionY) + (directionZ * directionZ));

        // The last two points coincide, so there is no direction to keep.
        if (sourceLength <= LengthTolerance)
        {
            return this;
        }

        double normalizedX = directionX / sourceLength;
        double normalizedY = directionY / sourceLength;
        double normalizedZ = directionZ / sourceLength;
        // Example: previous (0,0,0), end (3,4,0) and length 10 give unit vector (0.6,0.8,0) and a
        // new end of (6,8,0).
        PositionValueObject adjustedEnd = new(
            previous.X + (normalizedX * lengthFeet),
            previous.Y + (normalizedY * lengthFeet),
            previous.Z + (normalizedZ * lengthFeet));

        // Only the copy's last point changes; earlier points and the original list stay as they
        // were.
        List<PositionValueObject> adjustedPoints = [.. this.Points];
        adjustedPoints[^1] = adjustedEnd;

        return new StretchPathValueObject(adjustedPoints);
    }
}
