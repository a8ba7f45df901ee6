/*
 * Builds a routing busduct whose model is always SHV, passed to the base constructor instead of
 * being taken from the caller, and adds a cross-section width and height in millimetres. Base
 * validation runs first, then width and height must each be strictly positive.
 */
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Busduct;

/// <summary>
/// SHV専用のルーティング可能なバスダクト部材エンティティ。
/// </summary>
public class ShvRoutingBusductEntity
    : RoutingBusductEntity
{
    /// <summary>
    /// 断面幅 (mm)。
    /// </summary>
    public double WidthMm { get; }

    /// <summary>
    /// 断面高さ (mm)。
    /// </summary>
    public double HeightMm { get; }

    public ShvRoutingBusductEntity(
        ElementIdValueObject id,
        ConnectorEntity primaryConnector,
        ConnectorEntity secondaryConnector,
        ComponentShape shape,
        string typeName,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        double lengthMm,
        double widthMm,
        double heightMm,
        RatedVoltageValueObject ratedVoltage
    )
        : base(
            id,
            primaryConnector,
            secondaryConnector,
            ComponentModel.SHV,
            shape,
            typeName,
            wiringSystem,
            material,
            ratedCurrent,
            lengthMm,
            ratedVoltage
        )
    {
        // Zero is rejected as well as negatives, unlike the base length check, which allows zero;
        // width is tested before height, so when both are bad the width error is the one thrown.
        if (widthMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(widthMm), "断面幅は0より大きい必要があります。");
        }

        if (heightMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(heightMm), "断面高さは0より大きい必要があります。");
        }

        WidthMm = widthMm;
        HeightMm = heightMm;
    }
}
