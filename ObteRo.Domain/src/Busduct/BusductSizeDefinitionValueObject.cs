/*
 * Groups the six values that define one busduct size entry so they travel together: model,
 * installation environment, material, wiring system, rated current and section modulus. All
 * properties are get-only, so a definition cannot be changed once it is built.
 */
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Busduct;

/// <summary>
/// バスダクト配線ルール算定で使用するサイズ定義の論理データ構造。
/// </summary>
public sealed record BusductSizeDefinitionValueObject
{
    public BusductModelValueObject Model { get; }

    public BusductInstallationEnvironmentValueObject Environment { get; }

    public MaterialValueObject Material { get; }

    public WiringSystemValueObject WiringSystem { get; }

    public RatedCurrentValueObject RatedCurrent { get; }

    public BusductSectionModulusValueObject SectionModulus { get; }

    public BusductSizeDefinitionValueObject(
        BusductModelValueObject model,
        BusductInstallationEnvironmentValueObject environment,
        MaterialValueObject material,
        WiringSystemValueObject wiringSystem,
        RatedCurrentValueObject ratedCurrent,
        BusductSectionModulusValueObject sectionModulus)
    {
        // All six components are required. A null argument throws ArgumentNullException before any
        // property is assigned, so no instance exists with only part of its definition.
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(wiringSystem);
        ArgumentNullException.ThrowIfNull(ratedCurrent);
        ArgumentNullException.ThrowIfNull(sectionModulus);

        // Record equality compares all six properties, so two definitions are equal only when each
        // corresponding component is equal.
        Model = model;
        Environment = environment;
        Material = material;
        WiringSystem = wiringSystem;
        RatedCurrent = ratedCurrent;
        SectionModulus = sectionModulus;
    }
}
