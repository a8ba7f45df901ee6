/*
 * Reads the embedded BusductCableSpec.json from the assembly that JsonResourceLoader resolves and
 * deserializes it into a CableDataRoot; empty or whitespace content throws InvalidDataException.
 */
using System.IO;
using System.Text.Json;
using static ObteRo.Models.VoltageDropCalculation.CableModels;
using ObteRo.Infrastructure.Json;

namespace ObteRo.Services.VoltageDropCalculation;

public sealed class BusductCableSpecJsonLoader
{
    private const string DefaultResourceName = "ObteRo.Data.Settings.BusductCableSpec.json";

    public CableDataRoot LoadBusductCableSpec()
    {
        var assemblyName = JsonResourceLoader.ResolveResourceAssembly(DefaultResourceName);
        var json = JsonResourceLoader.LoadFromEmbeddedResource(assemblyName, DefaultResourceName);
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidDataException("BusductCableSpec JSONの内容が空です。");
        }
        // Deserialize returns null for a literal null document, which also becomes
        // InvalidDataException.
        return JsonSerializer.Deserialize<CableDataRoot>(json)
               ?? throw new InvalidDataException("BusductCableSpec JSONを正しく読み込めませんでした。");
    }
}
