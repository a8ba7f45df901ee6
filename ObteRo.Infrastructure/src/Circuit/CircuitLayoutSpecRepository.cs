/*
 * Builds the circuit layout specs from an embedded JSON resource, read once and then cached on the
 * instance. The expected shape is ModelTypes, then model name, then WiringSystems, then wiring
 * system name, then Materials, then material name, then a RatedCurrents array of strings.
 * LoadSpecs walks the top level and each Parse method handles one level below it. A missing or
 * wrongly typed property at any level yields an empty collection for that level instead of an
 * error, and model names other than EBD, SST or SHV are skipped.
 */
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Json;

namespace ObteRo.Infrastructure.Circuit;

/// <summary>
/// 回路設計定格電流リポジトリ
/// </summary>
public sealed class CircuitLayoutSpecRepository : ObteRo.Domain.Circuit.ICircuitLayoutSpecRepository
{
    /// <summary>デフォルトリソース名</summary>
    private const string DefaultResourceName = "ObteRo.Data.Settings.CircuitLayoutSpec.json";

    /// <summary>キャッシュ済み仕様データ</summary>
    private System.Collections.Generic.List<ObteRo.Domain.Circuit.CircuitLayoutSpecValueObject>? _cachedSpecs;

    /// <summary>
    /// 全ての回路設計仕様を取得します。
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ObteRo.Domain.Circuit.CircuitLayoutSpecValueObject> GetAllSpecs()
    {
        if (_cachedSpecs is not null)
        {
            return _cachedSpecs;
        }

        // If loading or parsing throws, the assignment never happens and the cache stays null, so
        // the next call tries again.
        _cachedSpecs = LoadSpecs();
        return _cachedSpecs;
    }

    /// <summary>
    /// JSONリソースから仕様データを読み込みます。
    /// </summary>
    private static System.Collections.Generic.List<ObteRo.Domain.Circuit.CircuitLayoutSpecValueObject> LoadSpecs()
    {
        var assembly = JsonResourceLoader.ResolveResourceAssembly(DefaultResourceName);
        var jsonString = JsonResourceLoader.LoadFromEmbeddedResource(assembly, DefaultResourceName);
        var result = new System.Collections.Generic.List<ObteRo.Domain.Circuit.CircuitLayoutSpecValueObject>();

        // Parse throws JsonException on malformed text. The document is disposed when this method
        // returns, which works because everything kept is taken out as string names and string
        // values, not as JsonElement.
        using var document = System.Text.Json.JsonDocument.Parse(jsonString);
        var root = document.RootElement;

        // A root without a ModelTypes object yields an empty list rather than an error; for
        // example, a root of {} gives zero specs.
        if (JsonElementHelper.TryGetPropertyValue(root, "ModelTypes") is not { } modelTypesElement
            || modelTypesElement.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return result;
        }

        foreach (var modelTypeProperty in modelTypesElement.EnumerateObject())
        {
            var model = ParseModelType(modelTypeProperty.Name);
            if (model == ComponentModel.Unknown)
            {
                continue;
            }

            // A model entry without WiringSystems still adds a spec, with an empty wiring-system
            // map.
            var wiringSystems = ParseWiringSystems(modelTypeProperty.Value);
            var spec = new ObteRo.Domain.Circuit.CircuitLayoutSpecValueObject(model, wiringSystems);
            result.Add(spec);
        }

        return result;
    }

    /// <summary>
    /// 機器種類名をComponentModel列挙型に変換します。
    /// </summary>
    private static ComponentModel ParseModelType(string modelTypeName)
    {
        // The match ignores case, so "ebd" and "Ebd" both give EBD. Two such keys each add a spec
        // for the same model.
        return modelTypeName.ToUpperInvariant() switch
        {
            "EBD" => ComponentModel.EBD,
            "SST" => ComponentModel.SST,
            "SHV" => ComponentModel.SHV,
            _ => ComponentModel.Unknown
        };
    }

    /// <summary>
    /// 布設方法配列を解析します。
    /// </summary>
    private static System.Collections.Generic.Dictionary<WiringSystemValueObject, System.Collections.Generic.IReadOnlyDictionary<MaterialValueObject, System.Collections.Generic.IReadOnlyList<RatedCurrentValueObject>>> ParseWiringSystems(
        System.Text.Json.JsonElement specElement)
    {
        var wiringSystems = new System.Collections.Generic.Dictionary<WiringSystemValueObject, System.Collections.Generic.IReadOnlyDictionary<MaterialValueObject, System.Collections.Generic.IReadOnlyList<RatedCurrentValueObject>>>();

        if (JsonElementHelper.TryGetPropertyValue(specElement, "WiringSystems") is not { } wiringSystemsElement
            || wiringSystemsElement.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return wiringSystems;
        }

        foreach (var wiringSystemProperty in wiringSystemsElement.EnumerateObject())
        {
            // Wiring systems are keyed by property name; if two names give equal value objects,
            // the indexer assignment lets the later one replace the earlier.
            var wiringSystem = new WiringSystemValueObject(wiringSystemProperty.Name);
            var materials = ParseMaterials(wiringSystemProperty.Value);
            wiringSystems[wiringSystem] = materials;
        }

        return wiringSystems;
    }

    /// <summary>
    /// 材料配列を解析します。
    /// </summary>
    private static System.Collections.Generic.Dictionary<MaterialValueObject, System.Collections.Generic.IReadOnlyList<RatedCurrentValueObject>> ParseMaterials(
        System.Text.Json.JsonElement wiringElement)
    {
        var materials = new System.Collections.Generic.Dictionary<MaterialValueObject, System.Collections.Generic.IReadOnlyList<RatedCurrentValueObject>>();

        if (JsonElementHelper.TryGetPropertyValue(wiringElement, "Materials") is not { } materialsElement
            || materialsElement.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return materials;
        }

        foreach (var materialProperty in materialsElement.EnumerateObject())
        {
            // The same rule applies one level down: each material name maps to its own
            // rated-current list, and an equal later key overwrites the earlier one.
            var material = new MaterialValueObject(materialProperty.Name);
            var ratedCurrents = ParseRatedCurrents(materialProperty.Value);
            materials[material] = ratedCurrents;
        }

        return materials;
    }

    /// <summary>
    /// 定格電流配列を解析します。
    /// </summary>
    private static System.Collections.Generic.List<RatedCurrentValueObject> ParseRatedCurrents(
        System.Text.Json.JsonElement materialElement)
    {
        var ratedCurrents = new System.Collections.Generic.List<RatedCurrentValueObject>();

        if (JsonElementHelper.TryGetPropertyValue(materialElement, "RatedCurrents") is not { } ratedCurrentsElement
            || ratedCurrentsElement.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return ratedCurrents;
        }

        foreach (var ratedCurrentElement in ratedCurrentsElement.EnumerateArray())
        {
            // GetString returns null for a JSON null and throws InvalidOperationException for
            // numbers or other non-string values. Nulls and empty strings are skipped, so ["x",
            // "", null] yields one entry.
            var ratedCurrentValue = ratedCurrentElement.GetString();
            if (!string.IsNullOrEmpty(ratedCurrentValue))
            {
                var ratedCurrent = new RatedCurrentValueObject(ratedCurrentValue);
                ratedCurrents.Add(ratedCurrent);
            }
        }

        // Entries keep the order of the JSON array.
        return ratedCurrents;
    }
}
