/*
 * Builds a record of a seismic busduct's metadata on top of SystemComponentEntity, which receives
 * the id, total length, unit weight and colour. The constructor rejects null required arguments
 * and a non-finite elevation, then assigns each of its own get-only properties once, with no
 * member changing them later.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.Level;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.SystemComponent;

namespace ObteRo.Domain.Busduct;

/// <summary>
/// 耐震バスダクトの情報。メタデータはEntityレベルで管理し、幾何学情報はValueObjectを保持します。
/// Elevationはモデルに設定された高さであり、ConnectorEntityの原点と一致するとは限りません。
/// </summary>
public class SeismicBusductEntity : SystemComponentEntity
{
    /// <summary>
    /// Any finite value is accepted, zero and negatives included, and it is not derived from
    /// connector positions.
    /// </summary>
    public double Elevation { get; }
    /// <summary>
    /// May be null; it is the one reference argument the constructor does not check.
    /// </summary>
    public LevelEntity? UpperLevel { get; }
    public BusductLayoutDirectionValueObject LayoutDirection { get; }
    public BusductModelValueObject Model { get; }
    public WiringSystemValueObject WiringSystem { get; }
    public BusductInstallationEnvironmentValueObject InstallationEnvironment { get; }
    public MaterialValueObject Material { get; }
    public RatedCurrentValueObject RatedCurrent { get; }

    public SeismicBusductEntity(
        ElementIdValueObject id,
        double elevation,
        LevelEntity? upperLevel,
        double totalLength,
        BusductLayoutDirectionValueObject layoutDirection,
        BusductModelValueObject model,
        WiringSystemValueObject wiring,
        BusductInstallationEnvironmentValueObject installationEnvironment,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        UnitWeightValueObject unitWeight,
        RgbColorValueObject color
    )
        : base(id, totalLength, unitWeight, color)
    {
        // These checks run after the base constructor has already been handed id, totalLength,
        // unitWeight and color, and totalLength gets no check here.
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(layoutDirection);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(wiring);
        ArgumentNullException.ThrowIfNull(installationEnvironment);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(ratedCurrent);
        ArgumentNullException.ThrowIfNull(unitWeight);
        ArgumentNullException.ThrowIfNull(color);
        // NaN and positive or negative infinity all throw, for example double.NaN or 1.0 / 0.0.
        if (double.IsNaN(elevation) || double.IsInfinity(elevation))
        {
            throw new ArgumentOutOfRangeException(nameof(elevation), "高さは有限の値である必要があります。");
        }

        Elevation = elevation;
        UpperLevel = upperLevel;
        LayoutDirection = layoutDirection;
        Model = model;
        WiringSystem = wiring;
        InstallationEnvironment = installationEnvironment;
        Material = material;
        RatedCurrent = ratedCurrent;
    }
}
