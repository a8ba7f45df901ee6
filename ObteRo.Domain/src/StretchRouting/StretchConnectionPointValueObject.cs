/*
 * Holds a component shape together with a position. Translate builds a new instance instead of
 * changing this one, since both properties are get-only. Equals compares shape and position, and
 * GetHashCode combines the same two values so that equal instances hash alike.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.StretchRouting;

/// <summary>
/// 伸縮ルート上の接続点中心。ShapeとPositionの不変条件を持つ。
/// </summary>
public sealed class StretchConnectionPointValueObject : IEquatable<StretchConnectionPointValueObject>
{
    /// <param name="shape">接続点中心の部材形状。</param>
    /// <param name="position">ルート上の中心位置。</param>
    public StretchConnectionPointValueObject(ComponentShape shape, PositionValueObject position)
    {
        // Only position is null-checked, and Shape is stored as given.
        ArgumentNullException.ThrowIfNull(position);

        Shape = shape;
        Position = position;
    }

    /// <summary>接続点中心の部材形状。</summary>
    public ComponentShape Shape { get; }

    /// <summary>接続点中心の位置。</summary>
    public PositionValueObject Position { get; }

    /// <summary>オフセット方向を加算した新しい接続点中心を返す。</summary>
    /// <param name="direction">加算するオフセット。</param>
    public StretchConnectionPointValueObject Translate(DirectionValueObject direction)
    {
        ArgumentNullException.ThrowIfNull(direction);

        // Each coordinate is shifted by the matching offset component, so position (1,2,3) with
        // offset (0,0,5) gives (1,2,8).
        PositionValueObject translatedPosition = new(
            Position.X + direction.X,
            Position.Y + direction.Y,
            Position.Z + direction.Z);
        // Shape carries over unchanged, so only Position differs from this instance.
        return new StretchConnectionPointValueObject(Shape, translatedPosition);
    }

    public bool Equals(StretchConnectionPointValueObject? other)
    {
        if (other is null)
        {
            return false;
        }

        // Identical references succeed at once; otherwise Shape is compared with == and position
        // equality is delegated to PositionValueObject.Equals.
        return ReferenceEquals(this, other) ||
            (Shape == other.Shape && Position.Equals(other.Position));
    }

    public override bool Equals(object? obj)
    {
        return obj is StretchConnectionPointValueObject other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Uses the same two values that Equals compares.
        return HashCode.Combine(Shape, Position);
    }
}
