/*
 * Reads a settings JSON embedded as a resource in an assembly and deserializes it into the
 * settings model, throwing InvalidDataException on blank text or a null result.
 */
using System.IO;
using System.Text.Json;
using ObteRo.Infrastructure.Json;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling
{
    internal sealed class EPSAutoModelingSettingsJsonLoader
    {
        private const string DefaultResourceName = "ObteRo.Data.Settings.EPSAutoModelingSettings.json";

        public EPSAutoModelingSettingsModel Load()
        {
            var resourceAssembly = JsonResourceLoader.ResolveResourceAssembly(DefaultResourceName);
            var json = JsonResourceLoader.LoadFromEmbeddedResource(resourceAssembly, DefaultResourceName);
            // A null, empty or whitespace-only resource stops loading before deserialization.
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidDataException("EPSオートモデリング設定JSONの内容が空です。");
            }

            // JSON property names match the model regardless of case.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            var model = JsonSerializer.Deserialize<EPSAutoModelingSettingsModel>(json, options);
            // Deserialize returns null for the JSON text "null"; malformed JSON instead throws
            // JsonException from the serializer.
            if (model is null)
            {
                throw new InvalidDataException("EPSオートモデリング設定JSONを正しく読み込めませんでした。");
            }

            return model;
        }
    }
}
