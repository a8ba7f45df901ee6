/*
 * Builds a routing busduct that takes every field from RoutingBusductEntity and adds one rule: the
 * model must be EBD or SST. The base constructor runs first, so its null and length checks fire
 * before the model is looked at.
 */
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Busduct;

/// <summary>
/// EBD/SST専用のルーティング可能なバスダクト部材エンティティ。
/// </summary>
public class EbdSstRoutingBusductEntity
    : RoutingBusductEntity
{
    public EbdSstRoutingBusductEntity(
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
        : base(
            id,
            primaryConnector,
            secondaryConnector,
            model,
            shape,
            typeName,
            wiringSystem,
            material,
            ratedCurrent,
            lengthMm,
            ratedVoltage
        )
    {
        // Any other ComponentModel, SHV included, is rejected with ArgumentOutOfRangeException,
        // and this happens only after the base constructor has already stored every field.
        if (model != ComponentModel.EBD && model != ComponentModel.SST)
        {
            throw new ArgumentOutOfRangeException(nameof(model), "EBD/SST専用エンティティにはEBDまたはSSTを指定してください。");
        }
    }
}
