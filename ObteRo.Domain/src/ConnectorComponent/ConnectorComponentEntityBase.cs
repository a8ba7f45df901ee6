/*
 * Base for connection parts that sit between two connectors, holding a fixed position and a
 * primary and a secondary connector. Derived types supply Model and Shape and may set
 * ConnectionPointCount, which otherwise stays zero.
 */
using System;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.ConnectorComponent;

/// <summary>
/// プライマリ・セカンダリの2つのコネクタを持つ接続部材（ジョイナ、ユニット）の基底クラス
/// </summary>
public abstract class ConnectorComponentEntityBase : StructuralComponentEntityBase, IDualConnectorComponent
{
    /// <summary>部材の配置位置（フィート）</summary>
    public PositionValueObject Position { get; }

    /// <summary>上流側（一端側）のコネクタ</summary>
    public ConnectorEntity PrimaryConnector { get; }

    /// <summary>下流側（他端側）のコネクタ</summary>
    public ConnectorEntity SecondaryConnector { get; }

    /// <summary>部材が持つ接続点の数</summary>
    public int ConnectionPointCount { get; protected set; }

    /// <summary>型式</summary>
    public abstract ComponentModel Model { get; }

    /// <summary>形状</summary>
    public abstract ComponentShape Shape { get; }

    /// <summary>
    /// The id goes to the structural base. Position and both connectors are required and cannot be
    /// replaced afterwards, though each connector's own origin can still be updated through the
    /// connector.
    /// </summary>
    protected ConnectorComponentEntityBase(
        ElementIdValueObject id,
        PositionValueObject position,
        ConnectorEntity primaryConnector,
        ConnectorEntity secondaryConnector)
        : base(id)
    {
        ArgumentNullException.ThrowIfNull(position);
        ArgumentNullException.ThrowIfNull(primaryConnector);
        ArgumentNullException.ThrowIfNull(secondaryConnector);

        Position = position;
        PrimaryConnector = primaryConnector;
        SecondaryConnector = secondaryConnector;
    }
}
