/*
 * Specialises the routing joiner for the EBD and SST models. All twelve constructor arguments go
 * unchanged to RoutingJoinerEntity, and only then is the model checked. Any other model raises
 * ArgumentException naming the model parameter.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Connector;
using System;

namespace ObteRo.Domain.Joiner;

/// <summary>
/// 標準型式ジョイナドメインモデル（EBD/SST）
/// </summary>
public class EbdSstRoutingJoinerEntity : RoutingJoinerEntity
{
    /// <summary>
    /// EBD/SST用ジョイナエンティティのコンストラクタ
    /// </summary>
    public EbdSstRoutingJoinerEntity(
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
        : base(
            id,
            joinerType,
            position,
            primaryConnector,
            secondaryConnector,
            model,
            shape,
            typeName,
            wiringSystem,
            material,
            ratedCurrent,
            ratedVoltage)
    {
        // The check runs after the base constructor, so base-class validation fires first. An SHV
        // model, for example, is rejected here, and its value appears in the message.
        if (model != ComponentModel.EBD && model != ComponentModel.SST)
        {
            throw new ArgumentException(
                $"EbdSstRoutingJoinerEntityはEBDまたはSST型式のみ対応しています。指定された型式: {model}",
                nameof(model));
        }
    }
}
