/*
 * Defines the SHV routing unit. It always passes ComponentModel.SHV to the base and adds a
 * cross-section and three lengths in millimetres, none of which may be negative.
 * WithSwappedConnectors rebuilds the unit with the connectors exchanged but copies Length1Mm and
 * Length2Mm in the same order, so those lengths are not exchanged along with the connectors.
 */
using ConnectorEntity = ObteRo.Domain.Connector.ConnectorEntity;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Unit;

/// <summary>
/// SHV型の配線ユニットを表すエンティティ
/// </summary>
public class ShvRoutingUnitEntity : RoutingUnitEntity
{
    /// <summary>
    /// 断面幅[mm]
    /// </summary>
    public double WidthMm { get; }

    /// <summary>
    /// 断面高さ[mm]
    /// </summary>
    public double HeightMm { get; }

    /// <summary>
    /// 長さ1[mm]
    /// </summary>
    public double Length1Mm { get; }

    /// <summary>
    /// 長さ2[mm]
    /// </summary>
    public double Length2Mm { get; }

    /// <summary>
    /// 長さ3[mm]
    /// </summary>
    public double Length3Mm { get; }

    /// <summary>
    /// The model argument is fixed to SHV. The base validation of the unit type and the
    /// reference-typed attributes runs before the dimension checks below.
    /// </summary>
    public ShvRoutingUnitEntity(
        ElementIdValueObject id,
        UnitTypeEnum unitType,
        PositionValueObject position,
        ConnectorEntity primaryConnector,
        ConnectorEntity secondaryConnector,
        ComponentShape shape,
        string typeName,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        double widthMm,
        double heightMm,
        double length1Mm,
        double length2Mm,
        double length3Mm,
        RatedVoltageValueObject ratedVoltage
    ) : base(id, unitType, position, primaryConnector, secondaryConnector, ComponentModel.SHV, shape, typeName, wiringSystem, material, ratedCurrent, ratedVoltage)
    {
        // Zero is accepted for each dimension and only a negative value throws. The checks run in
        // argument order, so the first negative dimension is the one reported.
        if (widthMm < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(widthMm), "断面幅は0以上である必要があります。");
        }
        if (heightMm < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(heightMm), "断面高さは0以上である必要があります。");
        }
        if (length1Mm < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length1Mm), "Length1は0以上である必要があります。");
        }
        if (length2Mm < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length2Mm), "Length2は0以上である必要があります。");
        }
        if (length3Mm < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length3Mm), "Length3は0以上である必要があります。");
        }

        WidthMm = widthMm;
        HeightMm = heightMm;
        Length1Mm = length1Mm;
        Length2Mm = length2Mm;
        Length3Mm = length3Mm;
    }
    /// <summary>
    /// Id, UnitType and Position are reused, and the constructor's dimension checks run again on
    /// the copied values.
    /// </summary>
    public override RoutingUnitEntity WithSwappedConnectors()
    {
        return new ShvRoutingUnitEntity(
            Id, UnitType, Position,
            SecondaryConnector, PrimaryConnector,
            Shape, TypeName,
            WiringSystem, Material, RatedCurrent,
            WidthMm, HeightMm, Length1Mm, Length2Mm, Length3Mm, RatedVoltage);
    }
}
