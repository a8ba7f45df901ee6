/*
 * Keeps the common dock pane settings in a JSON file under the user's roaming application data
 * folder. Load first seeds the file from an embedded default when it is absent, then reads and
 * deserializes it. Save serializes the given settings and overwrites the same path. Both use
 * GetSettingsFilePath, so the file that Save writes is the one Load reads next.
 */
using System.IO;
using System.Text.Json;
using ObteRo.Infrastructure.Json;
using ObteRo.Models.Routing.Settings;

namespace ObteRo.Services.Routing.Settings;

/// <summary>
/// DockablePaneCommon.json のファイル I/O を担当する。
/// ファイルが存在しない場合は埋め込みリソースから既定値をコピーする。
/// </summary>
public sealed class DockablePaneCommonSettingsJsonStore
{
    private const string DefaultResourceName = "ObteRo.Data.Settings.DockablePaneCommon.json";
    private const string SettingsDirectoryName = "QUAREFEN-ValmeLix";
    private const string SettingsSubDirectoryName = @"Data\Settings";
    private const string SettingsFileName = "DockablePaneCommon.json";

    public DockablePaneCommonSettings Load()
    {
        var settingsPath = GetSettingsFilePath();
        // This must come before the read, because on first run the file does not exist yet and
        // ReadAllText would throw.
        EnsureSettingsFileExists(settingsPath);

        var json = File.ReadAllText(settingsPath);
        // Property names are matched case-insensitively; a file holding the JSON literal null
        // yields null here, which is turned into an exception.
        return JsonSerializer.Deserialize<DockablePaneCommonSettings>(
                   json,
                   new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? throw new InvalidDataException("DockablePane 共通設定 JSON を正しく読み込めませんでした。");
    }

    public void Save(DockablePaneCommonSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var settingsPath = GetSettingsFilePath();
        var directory = Path.GetDirectoryName(settingsPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // CreateDirectory does nothing when the folder already exists, so Save works even if
            // Load was never called.
            Directory.CreateDirectory(directory);
        }

        // Written with the declared property names, which the case-insensitive Load reads back.
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(settingsPath, json);
    }

    private string GetSettingsFilePath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            SettingsDirectoryName,
            SettingsSubDirectoryName,
            SettingsFileName);
    }

    /// <summary>
    /// Copies the embedded default text unchanged, and only when the file is missing; an existing
    /// file is left as it is, even if it is invalid.
    /// </summary>
    private void EnsureSettingsFileExists(string settingsPath)
    {
        if (File.Exists(settingsPath))
        {
            return;
        }

        var directory = Path.GetDirectoryName(settingsPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var assembly = JsonResourceLoader.ResolveResourceAssembly(DefaultResourceName);
        var embeddedJson = JsonResourceLoader.LoadFromEmbeddedResource(assembly, DefaultResourceName);
        File.WriteAllText(settingsPath, embeddedJson);
    }
}
