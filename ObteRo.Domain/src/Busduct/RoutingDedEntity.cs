/*
 * Represents a duct that has only an end connector and no start point, so it has no length and
 * cannot take a direction from two points. Its direction comes from the connector's own Direction,
 * both through GetConnectorDirection and through the IDuctEntity axis method. Construction
 * null-checks every reference argument and stores the values, and afterwards only the connector's
 * origin can be changed.
 */
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Busduct;

/// <summary>
/// DEDモデル専用のルーティングエンティティ。終点コネクタを保持します。
/// </summary>
public class RoutingDedEntity
    : StructuralComponentEntityBase,
        IDuctEntity,
        ISingleConnectorComponent
{
    /// <summary>
    /// There is no Start here; End is read from the connector on each access, so origin updates
    /// show up at once.
    /// </summary>
    public PositionValueObject End => SecondaryConnector.Origin;
    public ConnectorEntity SecondaryConnector { get; }
    /// <summary>
    /// The only connector, so it is also the selected one.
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

    public RoutingDedEntity(
        ElementIdValueObject id,
        ConnectorEntity secondaryConnector,
        ComponentModel model,
        ComponentShape shape,
        string typeName,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        RatedVoltageValueObject ratedVoltage
    )
        : base(id)
    {
        ArgumentNullException.ThrowIfNull(secondaryConnector);
        ArgumentNullException.ThrowIfNull(typeName);
        ArgumentNullException.ThrowIfNull(wiringSystem);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(ratedCurrent);
        ArgumentNullException.ThrowIfNull(ratedVoltage);

        SecondaryConnector = secondaryConnector;
        Model = model;
        Shape = shape;
        TypeName = typeName;
        WiringSystem = wiringSystem;
        Material = material;
        RatedCurrent = ratedCurrent;
        RatedVoltage = ratedVoltage;
    }

    /// <summary>
    /// 終点コネクタの起点を更新します。
    /// </summary>
    public void UpdateSecondaryConnectorOrigin(PositionValueObject newOrigin)
    {
        ArgumentNullException.ThrowIfNull(newOrigin);
        // Has no start point to keep in step with, so only the connector itself is touched.
        SecondaryConnector.UpdateOrigin(newOrigin);
    }

    /// <summary>
    /// 終点コネクタの方向を返します。
    /// </summary>
    public DirectionValueObject GetConnectorDirection() => SecondaryConnector.Direction;

    /// <summary>
    /// Explicit interface implementation: it can be called only through IDuctEntity, and it returns
    /// the connector's direction instead of a start-to-end vector, the same value
    /// GetConnectorDirection gives.
    /// </summary>
    DirectionValueObject IDuctEntity.GetAxisDirection() => SecondaryConnector.Direction;
}
