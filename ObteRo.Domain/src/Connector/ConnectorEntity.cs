/*
 * A connector identified by its owner element and index, with an origin, a direction and a plane
 * normal. Only the origin can change after construction, through UpdateOrigin. Every holder of the
 * same instance then sees the new position.
 */
using System;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Connector;

/// <summary>
/// 部材のコネクタを表すEntity。
/// 所有要素IDとコネクタ番号で識別する。
/// </summary>
public sealed class ConnectorEntity
{
    /// <summary>コネクタを持つ要素のID</summary>
    public ElementIdValueObject OwnerId { get; }

    /// <summary>コネクタ番号（RevitのConnector.Id）</summary>
    public int Index { get; }

    /// <summary>コネクタ原点（フィート）</summary>
    public PositionValueObject Origin { get; private set; }

    /// <summary>コネクタの向き（座標系のBasisZ）</summary>
    public DirectionValueObject Direction { get; }

    /// <summary>コネクタ平面の法線（座標系のBasisX）</summary>
    public DirectionValueObject PlaneNormal { get; }

    public ConnectorEntity(
        ElementIdValueObject ownerId,
        int index,
        PositionValueObject origin,
        DirectionValueObject direction,
        DirectionValueObject planeNormal)
    {
        // All reference inputs are required. The index is not checked and may be any integer,
        // including zero or a negative value.
        ArgumentNullException.ThrowIfNull(ownerId);
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(direction);
        ArgumentNullException.ThrowIfNull(planeNormal);

        OwnerId = ownerId;
        Index = index;
        Origin = origin;
        Direction = direction;
        PlaneNormal = planeNormal;
    }

    /// <summary>
    /// コネクタ原点を更新する。
    /// </summary>
    public void UpdateOrigin(PositionValueObject newOrigin)
    {
        // Null is rejected here as in the constructor, so Origin is never null.
        ArgumentNullException.ThrowIfNull(newOrigin);
        Origin = newOrigin;
    }
}
