/*
 * Reads the embedded busduct settings JSON once, on first use, and turns each supported component
 * model into a minimum, fixed and maximum HD length. GetRule maps the model enum to a string key,
 * forces the lazy load, and looks the key up in a case-insensitive dictionary. An unsupported or
 * missing model throws instead of returning a default.
 */
using System.IO;
using System.Text.Json;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Json;
using ObteRo.Models.Routing.Settings;

namespace ObteRo.Services.Routing.Settings;

/// <summary>
/// BusductModelInfo.json を 1 回だけ読み込み、型式ごとの長さルールから
/// 呼び出し時点の状態に依存しない固定長さルールを返す。
/// </summary>
public sealed class BusductModelInfoJsonStore
{
    private const string DefaultResourceName = "ObteRo.Data.Settings.BusductModelInfo.json";
    /// <summary>
    /// Load runs on the first read of Value; with Lazy's default mode a load failure is cached and
    /// rethrown on every later call.
    /// </summary>
    private readonly Lazy<BusductModelInfoSettings> _settings;

    public BusductModelInfoJsonStore()
    {
        _settings = new Lazy<BusductModelInfoSettings>(Load);
    }

    public BusductHdLengthRuleValueObject GetRule(ComponentModel model)
    {
        // Only these three models have length settings, and any other enum value throws before the
        // settings are touched.
        var key = model switch
        {
            ComponentModel.EBD => "E-BD",
            ComponentModel.SST => "SS-T",
            ComponentModel.SHV => "SH-V",
            _ => throw new InvalidOperationException($"長さ設定に未対応の型式です: {model}")
        };

        if (!_settings.Value.Models.TryGetValue(key, out var info))
        {
            throw new InvalidOperationException($"BusductModelInfo.json に型式 '{key}' の設定が存在しません。");
        }

        return new BusductHdLengthRuleValueObject(
            info.MinHdLengthMm,
            info.FixedHdLengthMm,
            info.MaxHdLengthMm);
    }

    private BusductModelInfoSettings Load()
    {
        var assembly = JsonResourceLoader.ResolveResourceAssembly(DefaultResourceName);
        var json = JsonResourceLoader.LoadFromEmbeddedResource(assembly, DefaultResourceName);
        var models = JsonSerializer.Deserialize<Dictionary<string, BusductModelLengthInfo>>(
            json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        // A JSON null or an empty object is treated as unreadable rather than as having no models.
        if (models is null || models.Count == 0)
        {
            throw new InvalidDataException("BusductModelInfo.json を正しく読み込めませんでした。");
        }

        // Copying into an OrdinalIgnoreCase dictionary lets the file's keys match regardless of
        // letter case; two keys that differ only in case make this constructor throw.
        return new BusductModelInfoSettings
        {
            Models = new Dictionary<string, BusductModelLengthInfo>(models, StringComparer.OrdinalIgnoreCase)
        };
    }
}
