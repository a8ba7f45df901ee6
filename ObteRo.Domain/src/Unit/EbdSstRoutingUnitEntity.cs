/*
 * Defines the routing unit for the EBD and SST models. It adds no fields to RoutingUnitEntity and
 * only limits which model may be passed. The constructor hands every argument to the base
 * constructor first, so the base null and enum checks run before the model check here.
 * WithSwappedConnectors builds a new unit with the primary and secondary connectors exchanged and
 * everything else copied. The base class normalization methods use it to get a reoriented unit
 * without changing this one.
 */
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Unit;

/// <summary>
/// EBD/SST型式に対応した配線ユニットエンティティ。
/// SHV用エンティティが持つ断面寸法・軸延長は持たない。
/// </summary>
public class EbdSstRoutingUnitEntity : RoutingUnitEntity
{
    /// <summary>
    /// EbdSstRoutingUnitEntityの新しいインスタンスを初期化します。
    /// </summary>
    /// <param name="id">一意識別子</param>
    /// <param name="unitType">ユニット種別</param>
    /// <param name="position">一端点のワールド座標（英尺単位）</param>
    /// <param name="primaryConnector">一端側接続子</param>
    /// <param name="secondaryConnector">他端側接続子</param>
    /// <param name="model">EBD/SST型式</param>
    /// <param name="shape">ユニット形状</param>
    /// <param name="typeName">種類名</param>
    /// <param name="wiringSystem">配線方式</param>
    /// <param name="material">材質</param>
    /// <param name="ratedCurrent">定格電流</param>
    /// <param name="ratedVoltage">定格電圧</param>
    /// <exception cref="ArgumentException">EBD/SST型式以外が指定された場合</exception>
    public EbdSstRoutingUnitEntity(
        ElementIdValueObject id,
        UnitTypeEnum unitType,
        PositionValueObject position,
        ConnectorEntity primaryConnector,
        ConnectorEntity secondaryConnector,
        ComponentModel model,
        ComponentShape shape,
        string typeName,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        RatedVoltageValueObject ratedVoltage
    ) : base(id, unitType, position, primaryConnector, secondaryConnector, model, shape, typeName, wiringSystem, material, ratedCurrent, ratedVoltage)
    {
        // Any model other than EBD or SST is rejected, including SHV, which ShvRoutingUnitEntity
        // fixes as its own model.
        if (model != ComponentModel.EBD && model != ComponentModel.SST)
        {
            throw new ArgumentException($"EbdSstRoutingUnitEntityはEBDまたはSST型式のみ対応しています。指定された型式: {model}", nameof(model));
        }
    }

    /// <summary>
    /// 一端側接続子と他端側接続子を入れ替えた新しいインスタンスを返す。
    /// </summary>
    public override RoutingUnitEntity WithSwappedConnectors()
    {
        // Id and Position are reused unchanged, so the swapped unit reports the same world
        // position although its connector order is reversed.
        return new EbdSstRoutingUnitEntity(
            Id, UnitType, Position,
            SecondaryConnector, PrimaryConnector,
            Model, Shape, TypeName,
            WiringSystem, Material, RatedCurrent, RatedVoltage);
    }
}
