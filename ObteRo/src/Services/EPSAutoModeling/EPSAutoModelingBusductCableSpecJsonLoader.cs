/*
 * Reads the bus duct and cable spec JSON from an embedded resource and deserializes it into a spec
 * model, matching property names without regard to case. Blank content or a null deserialization
 * result throws InvalidDataException. Errors raised by the resource loader or by malformed JSON
 * pass through unchanged.
 */
using System.IO;
using System.Text.Json;
using ObteRo.Infrastructure.Json;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling;

internal sealed class EPSAutoModelingBusductCableSpecJsonLoader
{
    private const string DefaultResourceName = "ObteRo.Data.Settings.BusductCableSpec.json";

    public EPSAutoModelingBusductCableSpecModel Load()
    {
        var json = JsonResourceLoader.LoadFromEmbeddedResource(
            JsonResourceLoader.ResolveResourceAssembly(DefaultResourceName),
            DefaultResourceName);
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidDataException("BusductCableSpec JSONの内容が空です。");
        }

        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        return JsonSerializer.Deserialize<EPSAutoModelingBusductCableSpecModel>(json, options)
               ?? throw new InvalidDataException("BusductCableSpec JSONを正しく読み込めませんでした。");
    }
}
