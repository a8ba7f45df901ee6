/*
 * An infinite line through a point along a direction. The direction is stored as given, is not
 * normalized, and may be zero.
 */
using System;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Geometry;

/// <summary>
/// 通過点と方向で表す無限直線。
/// </summary>
public sealed record LineValueObject
{
    /// <summary>直線上の点</summary>
    public PositionValueObject Origin { get; }

    /// <summary>直線の方向</summary>
    public DirectionValueObject Direction { get; }

    public LineValueObject(PositionValueObject origin, DirectionValueObject direction)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(direction);
        Origin = origin;
        Direction = direction;
    }
}
