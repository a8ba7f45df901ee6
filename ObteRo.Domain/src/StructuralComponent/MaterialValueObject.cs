/*
 * Turns free-text material names into a MaterialEnum at construction, so every instance holds one
 * of three recognised values. The constructor passes the text to ParseToEnum, which rejects blank
 * input, removes spaces and then matches exact strings.
 */
namespace ObteRo.Domain.StructuralComponent;

public sealed record MaterialValueObject
{
    public MaterialValueObject(string materialText)
    {
        Value = ParseToEnum(materialText);
    }

    public MaterialEnum Value { get; }

    private static MaterialEnum ParseToEnum(string materialText)
    {
        if (string.IsNullOrWhiteSpace(materialText))
        {
            throw new System.ArgumentException("材質が空です", nameof(materialText));
        }

        // Both ASCII and full-width (U+3000) spaces are removed anywhere, so " Al - Fe " becomes
        // "Al-Fe"; case and tabs are kept, so "al-fe" is rejected.
        var normalized = Normalize(materialText);

        MaterialEnum result;
        switch (normalized)
        {
            case "Al-Fe":
                result = MaterialEnum.AluminumFe;
                break;
            case "Al-Al":
                result = MaterialEnum.AluminumAl;
                break;
            case "Cu-Fe":
                result = MaterialEnum.CopperFe;
                break;
            default:
                throw new System.ArgumentException(
                    "不正な材質: " + materialText,
                    nameof(materialText));
        }

        return result;
    }

    private static string Normalize(string text)
    {
        return text
            .Replace(" ", string.Empty, System.StringComparison.Ordinal)
            .Replace("\u3000", string.Empty, System.StringComparison.Ordinal);
    }
}
