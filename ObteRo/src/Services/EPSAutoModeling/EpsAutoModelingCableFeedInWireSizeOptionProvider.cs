/*
 * Supplies the cable size choices for a feed-in wire size option list. The sizes are read once
 * from the embedded bus duct cable spec JSON and cached on the instance. The list starts with an
 * empty entry. Any failure while loading or parsing falls back to that empty entry alone, and the
 * fallback is cached too, so loading is not retried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteRo.Infrastructure.Json;
using System.Text.Json;

namespace ObteRo.Services.EPSAutoModeling;

public sealed class EpsAutoModelingCableFeedInWireSizeOptionProvider : IEpsAutoModelingCableFeedInWireSizeOptionProvider
{
    private const string DefaultResourceName = "ObteRo.Data.Settings.BusductCableSpec.json";
    /// <summary>
    /// Stays null until GetOptions first runs. After that it holds either the loaded list or the
    /// one-entry fallback.
    /// </summary>
    private IReadOnlyList<string>? _cachedOptions;

    public IReadOnlyList<string> GetOptions()
    {
        if (_cachedOptions is not null)
        {
            return _cachedOptions;
        }

        try
        {
            var options = LoadCableSizeOptions();
            _cachedOptions = new[] { string.Empty }.Concat(options).ToArray();
        }
        catch
        {
            _cachedOptions = Array.AsReadOnly(new[] { string.Empty });
        }

        return _cachedOptions;
    }

    private static IReadOnlyList<string> LoadCableSizeOptions()
    {
        var json = JsonResourceLoader.LoadFromEmbeddedResource(
            JsonResourceLoader.ResolveResourceAssembly(DefaultResourceName),
            DefaultResourceName);
        using var document = JsonDocument.Parse(json);
        // A missing SizeToLabelMap yields no sizes, leaving only the leading empty option.
        if (!document.RootElement.TryGetProperty("SizeToLabelMap", out var sizeMap))
        {
            return Array.Empty<string>();
        }

        // Takes each entry's CableSize string, skips missing or blank values and drops exact
        // duplicates. For example, "22", "", "22" and "38" give 22 and 38. A map that is not an
        // array, or a CableSize that is not a string, throws and triggers the fallback.
        return sizeMap.EnumerateArray()
            .Select(entry => entry.TryGetProperty("CableSize", out var cableSize) ? cableSize.GetString() : string.Empty)
            .Where(cableSize => !string.IsNullOrWhiteSpace(cableSize))
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }
}
