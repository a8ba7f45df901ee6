/*
 * Defines the common form of a routable duct with two connectors: the primary connector's origin
 * is the start point and the secondary's origin is the end point, both read from the connectors on
 * each access rather than copied. The constructor null-checks the references, rejects a negative
 * length and stores every value once. After construction only the end can be moved, through
 * UpdateSecondaryConnectorOrigin. Direction and measured length are worked out from the two points
 * on each call, while LengthMm keeps whatever number was passed in.
 */
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Geometry;

namespace ObteRo.Domain.Busduct;

/// <summary>
/// ダクト部材の共通構造を表す抽象エンティティ。
/// </summary>
public abstract class RoutingBusductEntity
    : StructuralComponentEntityBase,
        IDuctEntity,
        IDualConnectorComponent
{
    /// <summary>
    /// 始点座標。1本目コネクタの起点を参照する。
    /// </summary>
    public PositionValueObject Start => PrimaryConnector.Origin;

    /// <summary>
    /// 終点座標。2本目コネクタの起点を参照する。
    /// </summary>
    public PositionValueObject End => SecondaryConnector.Origin;

    public ConnectorEntity PrimaryConnector { get; }
    public ConnectorEntity SecondaryConnector { get; }
    /// <summary>
    /// Always the secondary connector, the same object whose origin gives End.
    /// </summary>
    public ConnectorEntity SelectedConnector => SecondaryConnector;
    public ComponentModel Model { get; }
    public ComponentType Type => ComponentType.Duct;
    public ComponentShape Shape { get; }
    public string TypeName { get; }
    public WiringSystemValueObject WiringSystem { get; }
    public MaterialValueObject Material { get; }
    public RatedCurrentValueObject RatedCurrent { get; }
    public RatedVoltageValueObject RatedVoltage { get; }
    /// <summary>
    /// Stored as given and never compared with the connector positions, so it can differ from
    /// GetLengthMm, which measures Start to End on each call; for points 2 ft apart GetLengthMm
    /// returns 2 * UnitConstants.MmPerFt whatever LengthMm holds.
    /// </summary>
    public double LengthMm { get; }

    protected RoutingBusductEntity(
        ElementIdValueObject id,
        ConnectorEntity primaryConnector,
        ConnectorEntity secondaryConnector,
        ComponentModel model,
        ComponentShape shape,
        string typeName,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        double lengthMm,
        RatedVoltageValueObject ratedVoltage
    )
        : base(id)
    {
        ArgumentNullException.ThrowIfNull(primaryConnector);
        ArgumentNullException.ThrowIfNull(secondaryConnector);
        ArgumentNullException.ThrowIfNull(typeName);
        ArgumentNullException.ThrowIfNull(wiringSystem);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(ratedCurrent);
        ArgumentNullException.ThrowIfNull(ratedVoltage);

        // Zero is accepted; only negative lengths throw.
        if (lengthMm < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(lengthMm), "部材長は0以上である必要があります。");
        }

        PrimaryConnector = primaryConnector;
        SecondaryConnector = secondaryConnector;
        Model = model;
        Shape = shape;
        TypeName = typeName;
        WiringSystem = wiringSystem;
        Material = material;
        RatedCurrent = ratedCurrent;
        RatedVoltage = ratedVoltage;
        LengthMm = lengthMm;
    }

    /// <summary>
    /// 終点コネクタの起点を更新します。
    /// </summary>
    public void UpdateSecondaryConnectorOrigin(PositionValueObject newOrigin)
    {
        ArgumentNullException.ThrowIfNull(newOrigin);
        // End, GetAxisDirection and GetLength read this connector each time, so they reflect
        // whatever origin it holds after this call, while Start stays on the primary connector.
        SecondaryConnector.UpdateOrigin(newOrigin);
    }

    /// <summary>
    /// ダクトの進行方向ベクトル(終点 - 始点)を取得します。
    /// </summary>
    public DirectionValueObject GetAxisDirection() => Start.DirectionTo(End);

    /// <summary>
    /// 始点と終点のユークリッド距離をfeet単位で返します。
    /// </summary>
    public double GetLength() => Start.DistanceTo(End);

    /// <summary>
    /// 始点と終点のユークリッド距離をmm単位で返します。
    /// </summary>
    public double GetLengthMm() => GetLength() * UnitConstants.MmPerFt;
}
