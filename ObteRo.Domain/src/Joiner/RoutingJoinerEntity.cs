/*
 * Forms the abstract base for routing joiner components. Its constructor passes identity, position
 * and both connectors to the connector-component base, rejects an undefined joiner type or any
 * null type name or electrical value, then stores the model, shape and electrical properties as
 * read-only values. Routing code reads the secondary connector as the selected one, and the
 * component reports itself as a joiner with one connection point.
 */
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Routing;

namespace ObteRo.Domain.Joiner;

/// <summary>
/// 標準型式ルーティング用ジョイナドメインモデル
/// EBD、SST型ジョイナに対応
/// </summary>
public abstract class RoutingJoinerEntity : ConnectorComponentEntityBase, IRoutingComponent
{
    public const double HljMinLengthMm = 150.0;
    public const double VljMinLengthMm = 150.0;
    public JoinerTypeEnum JoinerType { get; }
    public override ComponentModel Model { get; }
    /// <summary>
    /// Fixed to Joiner for every subclass; the finer kind is carried by JoinerType.
    /// </summary>
    public ComponentType Type => ComponentType.Joiner;
    public string TypeName { get; }

    public WiringSystemValueObject WiringSystem { get; }
    public MaterialValueObject Material { get; }
    public RatedCurrentValueObject RatedCurrent { get; }
    public RatedVoltageValueObject RatedVoltage { get; }
    public override ComponentShape Shape { get; }

    /// <summary>
    /// Routing selection always resolves to the secondary connector handed to the base constructor.
    /// </summary>
    public ConnectorEntity SelectedConnector => SecondaryConnector;

    /// <summary>
    /// The base constructor runs before any check below, so it receives the connectors and position
    /// unvalidated.
    /// </summary>
    protected RoutingJoinerEntity(
        ElementIdValueObject id,
        JoinerTypeEnum joinerType,
        PositionValueObject position,
        ConnectorEntity primaryConnector,
        ConnectorEntity secondaryConnector,
        ComponentModel model,
        ComponentShape shape,
        string typeName,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        RatedVoltageValueObject ratedVoltage)
        : base(id, position, primaryConnector, secondaryConnector)
    {
        // The enum is checked for range because a cast integer could carry an undefined value.
        if (!Enum.IsDefined(typeof(JoinerTypeEnum), joinerType))
        {
            throw new ArgumentOutOfRangeException(nameof(joinerType), "ジョイナ種別が定義されていません。");
        }

        // Model and shape are value-type enums and are not checked here; subclasses restrict the
        // model.
        ArgumentNullException.ThrowIfNull(typeName);
        // An empty type name passes; only null is rejected.
        ArgumentNullException.ThrowIfNull(wiringSystem);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(ratedCurrent);
        ArgumentNullException.ThrowIfNull(ratedVoltage);

        JoinerType = joinerType;
        Model = model;
        Shape = shape;
        TypeName = typeName;
        WiringSystem = wiringSystem;
        Material = material;
        RatedCurrent = ratedCurrent;
        RatedVoltage = ratedVoltage;

        // Joinerは接続点を共有しないため、ConnectionPointCountは1固定
        ConnectionPointCount = 1;
    }
}
