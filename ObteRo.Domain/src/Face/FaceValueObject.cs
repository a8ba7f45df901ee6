/*
 * A plane given by a normal and one point on it. Neither is normalized or checked beyond null, and
 * record equality compares both.
 */
using System;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Face;

/// <summary>
/// 法線と面上の1点で表す平面。
/// </summary>
public sealed record FaceValueObject
{
    /// <summary>面の法線</summary>
    public DirectionValueObject Normal { get; }

    /// <summary>面上の点</summary>
    public PositionValueObject Origin { get; }

    public FaceValueObject(DirectionValueObject normal, PositionValueObject origin)
    {
        ArgumentNullException.ThrowIfNull(normal);
        ArgumentNullException.ThrowIfNull(origin);
        Normal = normal;
        Origin = origin;
    }
}
