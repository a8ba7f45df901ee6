/*
 * Reads the busduct size, support structure and circuit layout definitions from the add-in's
 * embedded files and checks chosen entries. These are a size lookup matched on five keys, a hanger
 * definition with its bolt options, and the rated currents per model, wiring and material.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Busduct;
using ObteRo.Infrastructure.Circuit;
using ObteRo.Infrastructure.Support;
using Xunit;

namespace ObteRo.Tests.Infrastructure;

/// <summary>
/// The settings-backed repositories read the add-in's embedded files; JsonResourceLoader finds them
/// by scanning the loaded assemblies, so the add-in assembly is loaded first, as Revit does.
/// </summary>
public class SettingsRepositoryTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the assembly is loaded before every one.
    /// </summary>
    public SettingsRepositoryTests() => _ = typeof(ObteRo.AddinInitializer).Assembly;

    [Theory]
    [InlineData("EBD", "Outdoor", "Cu-Fe", "3φ4W", "600", 12.9, 23.2)]
    [InlineData("SST", "Outdoor", "Al-Al", "3φ3W", "600", null, null)]
    public void BusductSizeDefinitionMatchesAllFiveKeys(
        string model, string environment, string material, string wiring, string current, double? modulusX, double? modulusY)
    {
        // Kept as a lambda so the no-match row can assert the throw.
        var find = () => new BusductSizeDefinitionRepository().FindDefinition(
            BusductModelValueObject.FromParameterText(model),
            BusductInstallationEnvironmentValueObject.FromParameterText(environment),
            new MaterialValueObject(material),
            new WiringSystemValueObject(wiring),
            new RatedCurrentValueObject(current));

        // A null modulus marks the row with no matching definition, for which the lookup throws
        // rather than returning null.
        if (modulusX is null)
        {
            Assert.Throws<InvalidOperationException>(find);
            return;
        }

        var modulus = find().SectionModulus;
        // The EBD row yields section moduli 12.9 and 23.2.
        Assert.Equal(modulusX.Value, modulus.SectionModulusX);
        Assert.Equal(modulusY!.Value, modulus.SectionModulusY);
    }

    [Fact]
    public void SupportStructureAndCircuitLayoutDefinitionsLoad()
    {
        // Assert.Single fails unless exactly one definition has this support type.
        var hanger = Assert.Single(new SupportStructureDefinitionRepository().LoadAll(), d => d.SupportType == "吊り支持材");
        Assert.Equal(SupportOperationTargetTypeEnum.Hanger, hanger.OperationType);
        // The hanging bolt field must occur once and offer M10 among its options.
        Assert.Contains("M10", Assert.Single(hanger.Fields, f => f.FieldRole == SupportStructureFieldRoleEnum.HangingBolt).Options);

        var specs = new CircuitLayoutSpecRepository().GetAllSpecs();
        // The specs come in the order EBD, SST, SHV, so index 0 is EBD and 1 is SST.
        Assert.Equal(new[] { ComponentModel.EBD, ComponentModel.SST, ComponentModel.SHV }, specs.Select(s => s.ModelType));
        var ebd = specs[0];
        Assert.Contains(new RatedCurrentValueObject("6000"), ebd.GetRatedCurrentsForMaterial(new WiringSystemValueObject("3φ3W"), new MaterialValueObject("Cu-Fe")));
        // SST with 3φ3W and Al-Fe gives an empty list rather than an error.
        Assert.Empty(specs[1].GetRatedCurrentsForMaterial(new WiringSystemValueObject("3φ3W"), new MaterialValueObject("Al-Fe")));
    }
}
