/*
 * Loads the bolt size definition master from a JSON resource embedded in an assembly. Each entry
 * of the "BoltSizeDefinitions" array is turned into a BoltSpecValueObject. LoadJson runs first and
 * its text is then parsed. Nothing is cached, so every LoadAll call reads and parses the resource
 * again. Errors are wrapped in layers: an entry failure names its array index, and any parse
 * failure is wrapped once more with the resource name.
 */
using ObteRo.Domain.SupportPart;
using ObteRo.Infrastructure.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ObteRo.Infrastructure.Support;

public sealed class BoltSizeDefinitionRepository : IBoltSizeDefinitionRepository
{
    private const string DefaultResourceName = "ObteRo.Data.Settings.BoltSizeDefinition.json";

    public IReadOnlyList<BoltSpecValueObject> LoadAll()
    {
        // Called outside the try block, so a resource-loading failure surfaces with its own
        // message instead of being wrapped again as a parse failure.
        string json = LoadJson();

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);

            JsonElement root = document.RootElement;

            JsonElement definitionsElement = JsonElementHelper.GetRequiredProperty(
                root,
                "BoltSizeDefinitions");

            // A property that is present but is an object or a scalar is rejected here, before any
            // entry is read.
            if (definitionsElement.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("BoltSizeDefinitions must be an array.");
            }

            List<BoltSpecValueObject> definitions = new List<BoltSpecValueObject>();

            // Counts entries only to label the error message; any failure throws at once, so the
            // index always equals the position of the failing entry.
            int index = 0;

            foreach (JsonElement definitionElement in definitionsElement.EnumerateArray())
            {
                try
                {
                    BoltSpecValueObject definition = ParseDefinition(definitionElement);

                    definitions.Add(definition);
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException(
                        $"BoltSizeDefinitions[{index}] の解析に失敗しました。",
                        ex);
                }

                index++;
            }

            // An empty array is treated as invalid data, so callers never receive an empty list.
            if (definitions.Count == 0)
            {
                throw new InvalidDataException("BoltSizeDefinitions is empty.");
            }

            return definitions;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "ボルトサイズ定義マスタの解析に失敗しました。" +
                "Resource=" + DefaultResourceName,
                ex);
        }
    }

    private string LoadJson()
    {
        try
        {
            System.Reflection.Assembly assembly = JsonResourceLoader.ResolveResourceAssembly(
                DefaultResourceName);

            return JsonResourceLoader.LoadFromEmbeddedResource(
                assembly,
                DefaultResourceName);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "ボルトサイズ定義マスタのJSON取得に失敗しました。" +
                "Resource=" + DefaultResourceName,
                ex);
        }
    }

    /// <summary>
    /// Reads the required Size text and three numbers, then passes them to the value objects
    /// unchanged; no unit conversion happens here.
    /// </summary>
    private static BoltSpecValueObject ParseDefinition(JsonElement element)
    {
        string sizeText = JsonElementHelper.GetRequiredString(element, "Size");
        BoltSizeValueObject size = new BoltSizeValueObject(sizeText);

        double crossSectionalArea = JsonElementHelper.GetRequiredDouble(element, "CrossSectionalArea");
        double shortTermAllowablePulloutForce = JsonElementHelper.GetRequiredDouble(element, "ShortTermAllowablePulloutForce");
        double longTermAllowablePulloutForce = JsonElementHelper.GetRequiredDouble(element, "LongTermAllowablePulloutForce");

        return new BoltSpecValueObject(
            size,
            crossSectionalArea,
            shortTermAllowablePulloutForce,
            longTermAllowablePulloutForce);
    }
}
