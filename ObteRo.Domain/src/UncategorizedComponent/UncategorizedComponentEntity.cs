using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.UncategorizedComponent;

/// <summary>
/// 種別未分類 構成部材エンティティ
/// </summary>
public class UncategorizedComponentEntity : StructuralComponentEntityBase, ISingleConnectorComponent, IRoutingComponent
{
    /// <summary>
    /// 座標（配置位置）
    /// </summary>
    public PositionValueObject Position { get; }

    /// <summary>
    /// 第二コネクタ
    /// </summary>
    public ConnectorEntity SecondaryConnector { get; }

    /// <summary>
    /// 型番
    /// </summary>
    public ComponentModel Model { get; }

    /// <summary>
    /// 種別
    /// </summary>
    public ComponentType Type => ComponentType.Undefined;

    /// <summary>
    /// 形状
    /// </summary>
    public ComponentShape Shape { get; }

    /// <summary>
    /// 型番名称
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
    /// ルーティングで使用するコネクタ
    /// </summary>
    public ConnectorEntity SelectedConnector => SecondaryConnector;

    /// <summary>
    /// 種別未分類 構成部材エンティティ
    /// </summary>
    /// <param name="id">固有ID</param>
    /// <param name="position">配置位置</param>
    /// <param name="secondaryConnector">第二コネクタ</param>
    /// <param name="model">型番</param>
    /// <param name="shape">形状</param>
    /// <param name="typeName">型番名称</param>
    /// <param name="wiringSystem">配線方式</param>
    /// <param name="material">材質</param>
    /// <param name="ratedCurrent">定格電流</param>
    /// <param name="ratedVoltage">定格電圧</param>
    public UncategorizedComponentEntity(
        ElementIdValueObject id,
        PositionValueObject position,
        ConnectorEntity secondaryConnector,
        ComponentModel model,
        ComponentShape shape,
        string typeName,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        RatedVoltageValueObject ratedVoltage
    ) : base(id)
    {
        // Model and Shape are not null-checked here, so they may arrive as whatever the caller
        // passes.
        ArgumentNullException.ThrowIfNull(position);
        ArgumentNullException.ThrowIfNull(secondaryConnector);
        // typeName is only checked for null, so an empty or whitespace name is accepted as is.
        ArgumentNullException.ThrowIfNull(typeName);
        ArgumentNullException.ThrowIfNull(wiringSystem);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(ratedCurrent);
        ArgumentNullException.ThrowIfNull(ratedVoltage);

        Position = position;
        // SelectedConnector always returns this connector, so routing for an uncategorized part
        // only ever uses the second connector.
        SecondaryConnector = secondaryConnector;
        Model = model;
        Shape = shape;
        TypeName = typeName;
        WiringSystem = wiringSystem;
        Material = material;
        RatedCurrent = ratedCurrent;
        RatedVoltage = ratedVoltage;
    }
}
