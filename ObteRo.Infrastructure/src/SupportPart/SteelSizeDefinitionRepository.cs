/*
 * Loads steel size definitions from an embedded JSON resource. Each entry has a member, a type, a
 * steel size, a Revit type name, a required section modulus X and an optional section modulus Y.
 * The entries form the list that SteelFamilySymbolRepository and the type-name matching in
 * SupportStrengthParameterResolver consume. A failure in one entry becomes an InvalidDataException
 * carrying that entry's index, and every parsing failure is then wrapped in an
 * InvalidOperationException naming the resource. Failure to read the resource gets a separate
 * message.
 */
using ObteRo.Domain.SupportPart;
using ObteRo.Infrastructure.Json;
using System.Text.Json;

namespace ObteRo.Infrastructure.SupportPart;

/// <summary>
/// 鋼材サイズ定義JSON読込
/// </summary>
public sealed class SteelSizeDefinitionRepository : ISteelSizeDefinitionRepository
{
    private const string DefaultResourceName = "ObteRo.Data.Settings.SteelSizeDefinition.json";

    public IReadOnlyList<SteelSizeDefinitionValueObject> LoadAll()
    {
        var json = LoadJson();

        // The outer catch also wraps the InvalidDataExceptions raised inside, so a bad entry
        // reaches the caller as an InvalidOperationException, then an indexed
        // InvalidDataException, then the original cause.
        try
        {
            using var document = JsonDocument.Parse(json);
            var definitionsElement = JsonElementHelper.GetRequiredProperty(document.RootElement, "SteelSizeDefinitions");
            if (definitionsElement.ValueKind != JsonValueKind.Array)
            {
                throw new System.IO.InvalidDataException("SteelSizeDefinitions must be an array.");
            }

            var definitions = new List<SteelSizeDefinitionValueObject>();
            // The index is raised only after an entry parses, so it equals the position of the
            // failing entry; a failure in the third entry reports "SteelSizeDefinitions[2]".
            var index = 0;
            foreach (var element in definitionsElement.EnumerateArray())
            {
                try
                {
                    definitions.Add(ParseDefinition(element));
                }
                catch (Exception ex)
                {
                    throw new System.IO.InvalidDataException(
                        "SteelSizeDefinitions[" + index + "] の解析に失敗しました。",
                        ex);
                }

                index++;
            }

            // Zero definitions is an error, so the result handed to the symbol repository and the
            // resolver is never empty.
            if (definitions.Count == 0)
            {
                throw new System.IO.InvalidDataException("SteelSizeDefinitions is empty.");
            }

            return definitions;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "鋼材サイズ定義マスタの解析に失敗しました。Resource=" + DefaultResourceName,
                ex);
        }
    }

    private string LoadJson()
    {
        try
        {
            return JsonResourceLoader.LoadFromEmbeddedResource(
                JsonResourceLoader.ResolveResourceAssembly(DefaultResourceName),
                DefaultResourceName);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "鋼材サイズ定義マスタのJSON取得に失敗しました。Resource=" + DefaultResourceName,
                ex);
        }
    }

    private static SteelSizeDefinitionValueObject ParseDefinition(JsonElement element)
    {
        var member = JsonElementHelper.GetRequiredString(element, "Member");
        var typeText = JsonElementHelper.GetRequiredString(element, "Type");
        var steelSizeText = JsonElementHelper.GetRequiredString(element, "SteelSize");
        var revitTypeName = JsonElementHelper.GetRequiredString(element, "RevitTypeName");
        var sectionModulusX = JsonElementHelper.GetRequiredDouble(element, "SectionModulusX");
        // Only SectionModulusY is optional; a missing SectionModulusX fails the entry.
        var sectionModulusY = JsonElementHelper.GetOptionalDouble(element, "SectionModulusY");

        // Wrapping the text here means any rejection by the SteelSizeValueObject constructor is
        // reported as this entry's indexed error.
        var steelSize = new SteelSizeValueObject(steelSizeText);

        return new SteelSizeDefinitionValueObject(
            member,
            typeText,
            steelSize,
            revitTypeName,
            sectionModulusX,
            sectionModulusY);
    }
}
