/*
 * Loads support structure definitions from an embedded JSON resource. Each definition has a
 * support type, an operation type and a list of input fields, and each field has a label, a role
 * and a list of string options. LoadAll walks the top-level array, ParseDefinition handles each
 * entry and ParseField handles each field. Structural problems raise InvalidDataException, naming
 * the SupportType and Label where known. Empty arrays are rejected at every level, but
 * OperationType or FieldRole text that is missing or unrecognised quietly becomes None.
 */
using System.IO;
using System.Text.Json;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Json;

namespace ObteRo.Infrastructure.Support;

/// <summary>
/// 支持材操作対象（支持種別・入力項目）JSON読込
/// </summary>
public sealed class SupportStructureDefinitionRepository : ISupportStructureDefinitionRepository
{
    private const string DefaultResourceName = "ObteRo.Data.Settings.SupportStructureDefinition.json";

    public IReadOnlyList<SupportStructureDefinitionValueObject> LoadAll()
    {
        var json = JsonResourceLoader.LoadFromEmbeddedResource(
            JsonResourceLoader.ResolveResourceAssembly(DefaultResourceName),
            DefaultResourceName);
        // The document is disposed at the end of the method, which is why every value is copied
        // into value objects before returning; JsonElements are not usable after their
        // JsonDocument is disposed.
        using var document = JsonDocument.Parse(json);

        var definitionsElement = JsonElementHelper.GetRequiredProperty(document.RootElement, "SupportStructureDefinitions");
        if (definitionsElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("SupportStructureDefinitions must be an array.");
        }

        var result = new List<SupportStructureDefinitionValueObject>();
        foreach (var element in definitionsElement.EnumerateArray())
        {
            result.Add(ParseDefinition(element));
        }

        // An empty array is an error rather than an empty result, so callers always receive at
        // least one definition.
        if (result.Count == 0)
        {
            throw new InvalidDataException("SupportStructureDefinitions is empty.");
        }

        return result;
    }

    private static SupportStructureDefinitionValueObject ParseDefinition(JsonElement element)
    {
        var supportType = JsonElementHelper.GetRequiredString(element, "SupportType");
        // A missing OperationType falls back to the text "None". Enum.TryParse runs with
        // ignoreCase set to true, so "hanger" matches Hanger.
        var operationTypeText = JsonElementHelper.TryGetPropertyValue(element, "OperationType")?.GetString() ?? "None";
        // Unrecognised text also becomes None rather than failing the load.
        // SupportPartSymbolRepository later rejects None as an unsupported operation type.
        if (!Enum.TryParse(operationTypeText, true, out SupportOperationTargetTypeEnum operationType))
        {
            operationType = SupportOperationTargetTypeEnum.None;
        }

        var fieldsElement = JsonElementHelper.GetRequiredProperty(element, "Fields");
        if (fieldsElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Fields must be an array. SupportType=" + supportType);
        }

        // Fields are parsed in document order and keep that order in the value object.
        var fields = new List<SupportStructureFieldDefinitionValueObject>();
        foreach (var fieldElement in fieldsElement.EnumerateArray())
        {
            fields.Add(ParseField(fieldElement, supportType));
        }

        if (fields.Count == 0)
        {
            throw new InvalidDataException("Fields is empty. SupportType=" + supportType);
        }

        return new SupportStructureDefinitionValueObject(supportType, fields, operationType);
    }

    private static SupportStructureFieldDefinitionValueObject ParseField(JsonElement element, string supportType)
    {
        var label = JsonElementHelper.GetRequiredString(element, "Label");
        // FieldRole follows the same rules as OperationType: it defaults to None when missing and
        // falls back to None when unparseable.
        var fieldRoleText = JsonElementHelper.TryGetPropertyValue(element, "FieldRole")?.GetString() ?? "None";
        if (!Enum.TryParse(fieldRoleText, true, out SupportStructureFieldRoleEnum fieldRole))
        {
            fieldRole = SupportStructureFieldRoleEnum.None;
        }

        var optionsElement = JsonElementHelper.GetRequiredProperty(element, "Options");
        if (optionsElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException(
                "Options must be an array. SupportType=" + supportType + ", Label=" + label);
        }

        var options = new List<string>();
        foreach (var optionElement in optionsElement.EnumerateArray())
        {
            // Options must be JSON strings; a number such as 10 is rejected rather than converted
            // to text.
            if (optionElement.ValueKind != JsonValueKind.String)
            {
                throw new InvalidDataException(
                    "Option must be string. SupportType=" + supportType + ", Label=" + label);
            }

            // GetString only returns null for a JSON null, which the kind check above already
            // excludes, so the empty-string fallback only satisfies the nullable type and then
            // fails the blank check.
            var text = optionElement.GetString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new InvalidDataException(
                    "Option is empty. SupportType=" + supportType + ", Label=" + label);
            }

            options.Add(text);
        }

        if (options.Count == 0)
        {
            throw new InvalidDataException(
                "Options is empty. SupportType=" + supportType + ", Label=" + label);
        }

        return new SupportStructureFieldDefinitionValueObject(label, options, fieldRole);
    }
}
