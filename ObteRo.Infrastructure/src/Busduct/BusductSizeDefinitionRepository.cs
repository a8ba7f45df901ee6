/*
 * Finds the busduct size definition that matches five requested values, reading the candidates
 * from an embedded JSON resource. FindDefinition checks its arguments and then calls
 * LoadDefinitions, which parses the resource again on every call because nothing is cached. Each
 * JSON entry supplies model, environment, conductor and wiring text plus a Sizes array. Every
 * element of that array becomes a separate definition that shares the entry's four values and adds
 * its own rated current and section moduli. The Parse helpers reject blank text before building
 * value objects.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ObteRo.Infrastructure.Busduct;

public sealed class BusductSizeDefinitionRepository : IBusductSizeDefinitionRepository
{
    private const string DefaultResourceName =
        "ObteRo.Data.Settings.BusductSizeDefinition.json";

    public BusductSizeDefinitionValueObject FindDefinition(
        BusductModelValueObject model,
        BusductInstallationEnvironmentValueObject environment,
        MaterialValueObject material,
        WiringSystemValueObject wiringSystem,
        RatedCurrentValueObject ratedCurrent)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(wiringSystem);
        ArgumentNullException.ThrowIfNull(ratedCurrent);

        var definitions = LoadDefinitions();

        // Matching compares the Value of each pair, not object identity. If duplicate definitions
        // exist, the first one in file order wins. No match throws with all five values in the
        // message.
        return definitions.FirstOrDefault(definition =>
            definition.Model.Value == model.Value &&
            definition.Environment.Value == environment.Value &&
            definition.Material.Value == material.Value &&
            definition.WiringSystem.Value == wiringSystem.Value &&
            definition.RatedCurrent.Value == ratedCurrent.Value)
               ?? throw new InvalidOperationException(
                   $"バスダクトサイズ定義が見つかりませんでした。" +
                   $"型式={model.Value}, 環境={environment.Value}, 材質={material.Value}, " +
                   $"配線方式={wiringSystem.Value}, 定格電流={ratedCurrent.Value}");
    }

    private IReadOnlyList<BusductSizeDefinitionValueObject> LoadDefinitions()
    {
        // Finds the assembly that holds the named resource, then reads the resource's text from
        // that assembly.
        var assembly = JsonResourceLoader.ResolveResourceAssembly(DefaultResourceName);
        var json = JsonResourceLoader.LoadFromEmbeddedResource(assembly, DefaultResourceName);
        var result = new List<BusductSizeDefinitionValueObject>();

        using var document = JsonDocument.Parse(json);
        var rootProperty = JsonElementHelper.GetRequiredProperty(document.RootElement, "BusductSizeDefinitions");

        // Only an array is accepted here; an object or any other kind throws InvalidDataException.
        if (rootProperty.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("バスダクトサイズ定義ファイルの内容が空です。");
        }

        foreach (var element in rootProperty.EnumerateArray())
        {
            var modelText = JsonElementHelper.GetRequiredString(element, "Model");
            var environmentText = JsonElementHelper.GetRequiredString(element, "Environment");
            var conductorText = JsonElementHelper.GetRequiredString(element, "Conductor");
            var wiringText = JsonElementHelper.GetRequiredString(element, "Wiring");

            var model = ParseModel(modelText);
            var environment = ParseEnvironment(environmentText);
            var material = ParseConductor(conductorText);
            var wiringSystem = ParseWiring(wiringText);

            var sizesProperty = JsonElementHelper.TryGetPropertyValue(element, "Sizes");

            // An entry with no Sizes property, or a Sizes value that is not an array, adds nothing
            // and raises no error, even though its four text fields were already parsed and
            // validated.
            if (sizesProperty.HasValue && sizesProperty.Value.ValueKind == JsonValueKind.Array)
            {
                foreach (var size in sizesProperty.Value.EnumerateArray())
                {
                    var ratedCurrent = JsonElementHelper.GetRequiredInt(size, "RatedCurrent");
                    var modulusX = JsonElementHelper.GetRequiredDouble(size, "SectionModulusX");
                    var modulusY = JsonElementHelper.GetRequiredDouble(size, "SectionModulusY");

                    // The rated current is read as an int and stored through its ToString text, so
                    // a JSON value of 400 becomes the text "400".
                    result.Add(new BusductSizeDefinitionValueObject(
                        model,
                        environment,
                        material,
                        wiringSystem,
                        new RatedCurrentValueObject(ratedCurrent.ToString()),
                        new BusductSectionModulusValueObject(modulusX, modulusY)));
                }
            }
        }

        // Throws when no entry yielded any size, for example when every Sizes array is empty or
        // missing.
        if (result.Count == 0)
        {
            throw new InvalidDataException("バスダクトサイズ定義の有効なデータがありません。");
        }

        return result;
    }

    private static BusductModelValueObject ParseModel(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidDataException("モデル名が空です。");
        }

        // Unlike the environment and conductor parsers, exceptions from FromParameterText are not
        // wrapped and pass through unchanged.
        return BusductModelValueObject.FromParameterText(text);
    }

    private static BusductInstallationEnvironmentValueObject ParseEnvironment(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidDataException("設置環境が空です。");
        }

        try
        {
            return BusductInstallationEnvironmentValueObject.FromParameterText(text);
        }
        catch (InvalidOperationException exception)
        {
            throw new InvalidDataException($"設置環境の値が不正です: {text}", exception);
        }
    }

    private static MaterialValueObject ParseConductor(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidDataException("導体材質が空です。");
        }

        try
        {
            return new MaterialValueObject(text);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException($"導体材質の値が不正です: {text}", exception);
        }
    }

    private static WiringSystemValueObject ParseWiring(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidDataException("配線方式が空です。");
        }

        // Any exception thrown by this constructor reaches the caller unwrapped.
        return new WiringSystemValueObject(text);
    }
}
