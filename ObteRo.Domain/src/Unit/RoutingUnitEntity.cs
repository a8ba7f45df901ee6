/*
 * Provides the shared base for two-connector routing units. It validates and stores the type and
 * electrical attributes, sets the connection point count to two, and offers three ways to put the
 * connectors in upstream-to-downstream order. Each normalization method either returns this
 * unchanged or returns the subclass's WithSwappedConnectors result, so a needed swap yields a
 * rebuilt instance rather than a change to this one. SelectedConnector is the secondary connector,
 * so after normalization it is the downstream side. Subclasses add model-specific checks and data
 * and must implement the swap.
 */
using ObteRo.Domain.Connector;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;
using ConnectorEntity = ObteRo.Domain.Connector.ConnectorEntity;

namespace ObteRo.Domain.Unit;

/// <summary>
/// 配線ユニット（HZU/VZU/HLVLU）のエンティティ
/// </summary>
public abstract class RoutingUnitEntity : ConnectorComponentEntityBase, IRoutingComponent
{
    /// <summary>
    /// ユニット種別
    /// </summary>
    public UnitTypeEnum UnitType { get; }

    /// <summary>
    /// 型式（EBD/SST/SHV）
    /// </summary>
    public override ComponentModel Model { get; }

    /// <summary>
    /// 種別（ユニット）
    /// </summary>
    public ComponentType Type => ComponentType.Unit;

    /// <summary>
    /// 種類名
    /// </summary>
    public string TypeName { get; }

    /// <summary>
    /// 配線方式
    /// </summary>
    public WiringSystemValueObject WiringSystem { get; }

    /// <summary>
    /// 材質
    /// </summary>
    public MaterialValueObject Material { get; }

    /// <summary>
    /// 定格電流
    /// </summary>
    public RatedCurrentValueObject RatedCurrent { get; }

    /// <summary>
    /// 定格電圧
    /// </summary>
    public RatedVoltageValueObject RatedVoltage { get; }

    /// <summary>
    /// ユニット形状
    /// </summary>
    public override ComponentShape Shape { get; }

    /// <summary>
    /// 選択すべき接続子（secondary）
    /// </summary>
    public ConnectorEntity SelectedConnector => SecondaryConnector;

    /// <summary>
    /// RoutingUnitEntityの新しいインスタンスを初期化します。
    /// </summary>
    /// <param name="id">一意識別子</param>
    /// <param name="unitType">ユニット種別</param>
    /// <param name="position">一端点のワールド座標（英尺単位）</param>
    /// <param name="primaryConnector">一端側接続子</param>
    /// <param name="secondaryConnector">他端側接続子</param>
    /// <param name="model">型式</param>
    /// <param name="shape">ユニット形状</param>
    /// <param name="typeName">種類名</param>
    /// <param name="wiringSystem">配線方式</param>
    /// <param name="material">材質</param>
    /// <param name="ratedCurrent">定格電流</param>
    /// <param name="ratedVoltage">定格電圧</param>
    protected RoutingUnitEntity(
        ElementIdValueObject id,
        UnitTypeEnum unitType,
        PositionValueObject position,
        Connector.ConnectorEntity primaryConnector,
        Connector.ConnectorEntity secondaryConnector,
        ComponentModel model,
        ComponentShape shape,
        string typeName,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        RatedVoltageValueObject ratedVoltage
    ) : base(id, position, primaryConnector, secondaryConnector)
    {
        // Enum.IsDefined rejects integer values cast into UnitTypeEnum that have no named member,
        // for example (UnitTypeEnum)999.
        if (!Enum.IsDefined(typeof(UnitTypeEnum), unitType))
        {
            throw new ArgumentOutOfRangeException(nameof(unitType), "ユニット種別が定義されていません。");
        }
        // Model and shape are stored without any check here. Only the reference-typed attributes
        // are null-checked, so an empty typeName is still accepted.
        ArgumentNullException.ThrowIfNull(typeName, nameof(typeName));
        ArgumentNullException.ThrowIfNull(wiringSystem, nameof(wiringSystem));
        ArgumentNullException.ThrowIfNull(material, nameof(material));
        ArgumentNullException.ThrowIfNull(ratedCurrent, nameof(ratedCurrent));
        ArgumentNullException.ThrowIfNull(ratedVoltage, nameof(ratedVoltage));

        UnitType = unitType;
        Model = model;
        Shape = shape;
        TypeName = typeName;
        WiringSystem = wiringSystem;
        Material = material;
        RatedCurrent = ratedCurrent;
        RatedVoltage = ratedVoltage;

        // 配線ユニットの接続子数は2（端点A/端点B）
        ConnectionPointCount = 2;
    }

    /// <summary>
    /// 一端側接続子と他端側接続子を入れ替えた新しいインスタンスを返す。
    /// </summary>
    public abstract RoutingUnitEntity WithSwappedConnectors();

    /// <summary>
    /// 上流接続子の起点が他端側接続子と、下流接続子の起点が一端側接続子と一致する場合、
    /// 一端側接続子と他端側接続子を入れ替えたインスタンスを返す。
    /// それ以外の場合、自身を返す。
    /// </summary>
    /// <param name="upstreamTarget">ユニットを接続する上流接続子の起点座標</param>
    /// <param name="downstreamTarget">ユニットを接続する下流接続子の起点座標</param>
    /// <param name="toleranceFt">同一視する許容誤差（英尺単位）</param>
    public RoutingUnitEntity NormalizeConnectorOrder(
        PositionValueObject upstreamTarget,
        PositionValueObject downstreamTarget,
        double toleranceFt)
    {
        // 上流接続子の起点が一端側接続子と一致している場合、かつ、下流接続子の起点が他端側接続子と一致している場合、入れ替え不要
        if (PrimaryConnector.Origin.DistanceTo(upstreamTarget) <= toleranceFt
            && SecondaryConnector.Origin.DistanceTo(downstreamTarget) <= toleranceFt)
        {
            // The current order is tested first. When both connectors lie within tolerance of both
            // targets, the unit is therefore kept rather than swapped.
            return this;
        }

        // 上流接続子の起点が他端側接続子と一致している場合、かつ、下流接続子の起点が一端側接続子と一致している場合、入れ替え必要
        if (SecondaryConnector.Origin.DistanceTo(upstreamTarget) <= toleranceFt
            && PrimaryConnector.Origin.DistanceTo(downstreamTarget) <= toleranceFt)
        {
            return WithSwappedConnectors();
        }
        // This is reached when neither pairing fits both targets within toleranceFt, including a
        // match at one end only. Such a unit keeps its current order.
        return this;
    }

    /// <summary>
    /// 他端側接続子の起点が一端側接続子の起点よりも下流点から遠い場合、
    /// 一端側接続子と他端側接続子を入れ替えたインスタンスを返す。
    /// それ以外の場合、自身を返す。
    /// </summary>
    /// <param name="downstreamPoint">下流点の起点座標</param>
    public RoutingUnitEntity NormalizeDownstreamConnector(
        PositionValueObject downstreamPoint
    )
    {
        // Worked example: primary 3 ft and secondary 5 ft from downstreamPoint gives 5 <= 3, which
        // is false, so the connectors are swapped. Equal distances keep the current order.
        var primaryDistance = PrimaryConnector.Origin.DistanceTo(downstreamPoint);

        // 他端側接続子が下流点に近いか判定
        if (!(SecondaryConnector.Origin.DistanceTo(downstreamPoint) <= primaryDistance))
        {
            // Because the <= test is negated, a NaN distance also leads to a swap, since any
            // comparison with NaN is false.
            return WithSwappedConnectors();
        }
        return this;
    }

    /// <summary>
    /// 他端側接続子の向きが一端側接続子よりも下流点に向いていない場合、
    /// 一端側接続子と他端側接続子を入れ替えたインスタンスを返す。
    /// それ以外の場合、自身を返す。
    /// </summary>
    /// <param name="downstreamPoint">下流点の起点座標</param>
    public RoutingUnitEntity NormalizeDownstreamConnectorByFacingDirection(
        PositionValueObject downstreamPoint
    )
    {
        // Each dot product compares a connector's facing direction with the direction from its
        // origin to downstreamPoint. The connector with the larger product is treated as the
        // downstream one.
        var primaryDot = PrimaryConnector.Direction
            .DotProduct(PrimaryConnector.Origin.DirectionTo(downstreamPoint));

        // Ties keep the current order. For example, a primary product of -1 and a secondary
        // product of 1 keep this unit, while the reverse values swap it.
        if (!(SecondaryConnector.Direction
            .DotProduct(SecondaryConnector.Origin.DirectionTo(downstreamPoint))
            >= primaryDot))
        {
            return WithSwappedConnectors();
        }
        return this;
    }
}
