using System.Globalization;
using System.Text;

namespace ObteRo.Infrastructure.ProjectInfo;

/// <summary>
/// 耐震検討画面の数値入力を検証し、表示用の文字列に正規化する。
/// </summary>
public class SeismicInputNormalizer
{
    /// <summary>
    /// Same styles and culture as the view model's own numeric parsing, so normalized text
    /// parses back there to the same value.
    /// </summary>
    private const NumberStyles InputStyles =
        NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
        NumberStyles.AllowThousands | NumberStyles.AllowExponent;

    /// <summary>
    /// Accepts a number greater than 0 whose integer part has at most maxIntegerDigits digits
    /// (no limit when null). Full-width input is read as half-width, e.g. "１，２００．５" gives
    /// "1200.5". isNonPositive is true only when a number was read and it is 0 or less.
    /// </summary>
    public bool TryNormalizeNumericInput(
        string input,
        int? maxIntegerDigits,
        out string normalized,
        out bool isNonPositive,
        out decimal parsedValue)
    {
        normalized = string.Empty;
        isNonPositive = false;

        var text = (input ?? string.Empty).Normalize(NormalizationForm.FormKC).Trim();
        if (!decimal.TryParse(text, InputStyles, CultureInfo.CurrentCulture, out parsedValue))
        {
            return false;
        }

        if (parsedValue <= 0m)
        {
            isNonPositive = true;
            return false;
        }

        if (maxIntegerDigits.HasValue
            && decimal.Truncate(parsedValue).ToString(CultureInfo.InvariantCulture).Length > maxIntegerDigits.Value)
        {
            return false;
        }

        normalized = parsedValue.ToString(CultureInfo.CurrentCulture);
        return true;
    }

    /// <summary>
    /// Like TryNormalizeNumericInput, and also refuses more than maxDecimalPlaces decimal places,
    /// e.g. "1.234" with 2 places.
    /// </summary>
    public bool TryNormalizeIntervalInput(
        string input,
        int? maxIntegerDigits,
        int maxDecimalPlaces,
        out string normalized,
        out bool isNonPositive)
    {
        if (!TryNormalizeNumericInput(input, maxIntegerDigits, out normalized, out isNonPositive, out var parsedValue))
        {
            return false;
        }

        if (parsedValue.Scale > maxDecimalPlaces)
        {
            normalized = string.Empty;
            return false;
        }

        return true;
    }
}
