/*
 * Looks up allowable-stress data for a steel material in a JSON file embedded as a resource.
 * FindDefinition reloads and reparses the resource on every call, then returns the first
 * definition whose material equals the requested one. Parsing is all-or-nothing: a non-array or
 * empty SteelDefinitions, a stress block that is not an object, or a blank or rejected material
 * text aborts the whole load. This happens even when the requested material itself is well formed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Json;
namespace ObteRo.Infrastructure.Support
{
    public sealed class SteelDefinitionRepository
        : ISteelDefinitionRepository
    {
        private const string DefaultResourceName =
            "ObteRo.Data.Settings.SteelDefinition.json";
        public SteelDefinitionValueObject
            FindDefinition(
                SteelMaterialValueObject material)
        {
            ArgumentNullException.ThrowIfNull(material);
            // When the file lists a material more than once, the first entry wins. No match throws
            // InvalidOperationException naming the material value.
            SteelDefinitionValueObject? definition =
                LoadDefinitions()
                    .FirstOrDefault(
                        definition =>
                            definition.Material.Equals(
                                material));
            return
                definition
                ?? throw new InvalidOperationException(
                    "鋼材定義が見つかりませんでした。"
                    + "材質="
                    + material.Value);
        }
        private IReadOnlyList<SteelDefinitionValueObject>
            LoadDefinitions()
        {
            // The assembly that holds the resource is found by resource name first; the JSON text
            // is then read from that assembly.
            System.Reflection.Assembly
                resourceAssembly =
                    JsonResourceLoader
                        .ResolveResourceAssembly(
                            DefaultResourceName);
            string jsonText =
                JsonResourceLoader
                    .LoadFromEmbeddedResource(
                        resourceAssembly,
                        DefaultResourceName);
            using JsonDocument document =
                JsonDocument.Parse(jsonText);
            // The root must carry SteelDefinitions as an array; any other value kind throws
            // InvalidDataException.
            JsonElement definitionsElement =
                JsonElementHelper.GetRequiredProperty(
                    document.RootElement,
                    "SteelDefinitions");
            if (
                definitionsElement.ValueKind
                != JsonValueKind.Array
            )
            {
                throw new InvalidDataException(
                    "SteelDefinitions must be an array.");
            }
            List<SteelDefinitionValueObject>
                definitions = new();
            foreach (
                JsonElement definition
                    in definitionsElement.EnumerateArray()
            )
            {
                definitions.Add(
                    ParseDefinition(
                        definition));
            }
            // An empty array is rejected as bad data, rather than letting every lookup end as not
            // found.
            if (definitions.Count == 0)
            {
                throw new InvalidDataException(
                    "SteelDefinitions is empty.");
            }
            return definitions;
        }
        /// <summary>
        /// Each entry needs a Material string plus ShortTerm and LongTerm stress objects. The label
        /// passed along appears in the error message when a block is not an object.
        /// </summary>
        private static SteelDefinitionValueObject
            ParseDefinition(
                JsonElement element)
        {
            SteelMaterialValueObject material =
                ParseMaterial(
                    JsonElementHelper
                        .GetRequiredString(
                            element,
                            "Material"));
            SteelAllowableStressValueObject
                shortTerm =
                    ParseAllowableStress(
                        JsonElementHelper
                            .GetRequiredProperty(
                                element,
                                "ShortTerm"),
                        "ShortTerm");
            SteelAllowableStressValueObject
                longTerm =
                    ParseAllowableStress(
                        JsonElementHelper
                            .GetRequiredProperty(
                                element,
                                "LongTerm"),
                        "LongTerm");
            return new SteelDefinitionValueObject(
                material,
                shortTerm,
                longTerm);
        }
        private static SteelAllowableStressValueObject
            ParseAllowableStress(
                JsonElement element,
                string label)
        {
            if (
                element.ValueKind
                != JsonValueKind.Object
            )
            {
                throw new InvalidDataException(
                    label + " must be an object."
                );
            }
            // Bending, tensile and shear stresses are all required numbers, and no range check is
            // made on them here.
            double bending =
                JsonElementHelper
                    .GetRequiredDouble(
                        element,
                        "AllowableBendingStress");
            double tensile =
                JsonElementHelper
                    .GetRequiredDouble(
                        element,
                        "AllowableTensileStress");
            double shear =
                JsonElementHelper
                    .GetRequiredDouble(
                        element,
                        "AllowableShearStress");
            return new SteelAllowableStressValueObject(
                bending,
                tensile,
                shear);
        }
        private static SteelMaterialValueObject
            ParseMaterial(string text)
        {
            // Blank or whitespace-only text is rejected before conversion is attempted.
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new InvalidDataException(
                    "Material is required.");
            }
            try
            {
                return SteelMaterialValueObject
                    .FromParameterText(text);
            }
            catch (InvalidOperationException exception)
            {
                // An InvalidOperationException from FromParameterText is rethrown as
                // InvalidDataException carrying the offending text and the original as inner
                // exception, so material errors surface like other data errors. Other exception
                // types pass through unchanged.
                throw new InvalidDataException(
                    "Invalid material: " + text,
                    exception);
            }
        }
    }
}
