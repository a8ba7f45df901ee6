/*
 * Keeps the split route settings in a JSON file under the user's application data folder. The
 * first Load copies the embedded default JSON there, and later loads read whatever that file
 * holds. Save serializes the settings over the same path, so edits persist between sessions.
 */
using System;
using System.IO;
using System.Text.Json;
using ObteRo.Infrastructure.Json;
using ObteRo.Models.Routing.Settings;

namespace ObteRo.Services.Routing.Settings;

public sealed class SplitRouteSettingsJsonStore
{
    private const string DefaultResourceName =
        "ObteRo.Data.Settings.SplitRouteSettings.json";

    private const string SettingsDirectoryName = "ObteRo";
    private const string SettingsSubDirectoryName = @"Data\Settings";
    private const string SettingsFileName = "SplitRouteSettings.json";

    public SplitRouteSettings Load()
    {
        var settingsPath = GetSettingsFilePath();
        // Seeding must happen before the read; without it, File.ReadAllText would throw on the
        // first run.
        EnsureSettingsFileExists(settingsPath);

        var json = File.ReadAllText(settingsPath);
        // Names match case-insensitively on read, so hand-edited keys in any casing still bind.
        var settings = JsonSerializer.Deserialize<SplitRouteSettings>(
            json,
            new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

        // A file holding the JSON literal null deserializes to null and is reported as invalid
        // data.
        return settings ?? throw new InvalidDataException("ルート割付設定JSONを正しく読み込めませんでした。");
    }

    public void Save(SplitRouteSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var settingsPath = GetSettingsFilePath();
        var directory = Path.GetDirectoryName(settingsPath);
        // Save creates the folder itself because it may be called before any Load has run.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(
            settings,
            new JsonSerializerOptions
            {
                WriteIndented = true
            });

        File.WriteAllText(settingsPath, json);
    }

    private static string GetSettingsFilePath()
    {
        var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, SettingsDirectoryName, SettingsSubDirectoryName, SettingsFileName);
    }

    private static void EnsureSettingsFileExists(string settingsPath)
    {
        // An existing file is never replaced, so the user's saved values win over the embedded
        // defaults.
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
        var defaultJson = JsonResourceLoader.LoadFromEmbeddedResource(
            assembly,
            DefaultResourceName);

        // The default text is written as is and is only parsed afterwards, by the Load that called
        // this method.
        File.WriteAllText(settingsPath, defaultJson);
    }
}
