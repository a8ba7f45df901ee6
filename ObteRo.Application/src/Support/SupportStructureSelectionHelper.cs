/*
 * Builds a text signature of a support definition and its selected field options; the type-change
 * loop compares these signatures to tell whether the chosen structure has changed.
 */
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

internal static class SupportStructureSelectionHelper
{
    internal static string BuildSelectionSignature(
        SupportStructureDefinitionValueObject? supportDefinition,
        IReadOnlyDictionary<string, string> selectedFieldOptions)
    {
        ArgumentNullException.ThrowIfNull(selectedFieldOptions);

        if (supportDefinition == null)
            return string.Empty;

        var orderedOptions = new List<KeyValuePair<string, string>>();
        // Keys are sorted ignoring case and trimmed, and values are trimmed, so neither option
        // order nor surrounding spaces change the result. For example, type "A" with options {w=1,
        // D= 2} gives "A|D=2|w=1".
        orderedOptions.AddRange(selectedFieldOptions.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase));

        var parts = new List<string>();
        parts.Add(supportDefinition.SupportType.Trim());
        for (int i = 0; i < orderedOptions.Count; i++)
        {
            var entry = orderedOptions[i];
            var value = entry.Value?.Trim() ?? string.Empty;
            parts.Add($"{entry.Key.Trim()}={value}");
        }

        return string.Join("|", parts);
    }
}
