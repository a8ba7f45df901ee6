/*
 * Reads typed values out of System.Text.Json object elements and reports a missing, mistyped,
 * blank or unparsable value as an InvalidDataException that names the property. Every getter finds
 * its property through one of the two linear lookups. Property names therefore match exactly and
 * case-sensitively, and a repeated name resolves to its first occurrence. The required number
 * getters accept either a JSON number or a numeric string parsed with the invariant culture. The
 * optional double getter returns null for absent, null, blank or dash-only values instead of
 * throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ObteRo.Infrastructure.Json;

internal static class JsonElementHelper
{
    public static JsonElement GetRequiredProperty(JsonElement element, string propertyName)
    {
        // EnumerateObject throws InvalidOperationException when the element is not a JSON object,
        // so arrays and scalars surface as that exception rather than as InvalidDataException.
        foreach (var p in element.EnumerateObject())
        {
            if (string.Equals(p.Name, propertyName, StringComparison.Ordinal))
                return p.Value;
        }

        // A missing property gets the same message that the string getter uses for a present but
        // blank value.
        throw new InvalidDataException($"{propertyName}が空です。");
    }

    public static JsonElement? TryGetPropertyValue(JsonElement element, string propertyName)
    {
        foreach (var p in element.EnumerateObject())
        {
            if (string.Equals(p.Name, propertyName, StringComparison.Ordinal))
                return p.Value;
        }

        // Null means only that no property has this name; a property holding JSON null comes back
        // as an element of kind Null, which callers must check.
        return null;
    }

    public static string GetRequiredString(JsonElement element, string propertyName)
    {
        var value = GetRequiredProperty(element, propertyName);
        // JSON null, numbers and booleans are rejected here with the same message as an empty
        // string.
        if (value.ValueKind != JsonValueKind.String)
            throw new InvalidDataException($"{propertyName}が空です。");

        var result = value.GetString();
        // Whitespace-only text such as "  " also counts as empty.
        if (string.IsNullOrWhiteSpace(result))
            throw new InvalidDataException($"{propertyName}が空です。");

        return result;
    }

    public static int GetRequiredInt(JsonElement element, string propertyName)
    {
        var value = GetRequiredProperty(element, propertyName);
        if (value.ValueKind == JsonValueKind.Number)
        {
            try
            {
                // GetInt32 throws FormatException when the number has a fraction or lies outside
                // Int32, e.g. 1.5 or 3000000000.
                return value.GetInt32();
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException)
            {
                throw new InvalidDataException($"{propertyName}が数値ではありません。", ex);
            }
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString();
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidDataException($"{propertyName}が数値ではありません。");

            try
            {
                // The default integer style allows surrounding whitespace and a sign, so " -7 "
                // gives -7, while "1.0" or "1,000" fail.
                return int.Parse(text, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                throw new InvalidDataException($"{propertyName}が数値ではありません。", ex);
            }
        }

        // Any other kind, including true, null, arrays and objects, is not a number.
        throw new InvalidDataException($"{propertyName}が数値ではありません。");
    }

    public static double GetRequiredDouble(JsonElement element, string propertyName)
    {
        var value = GetRequiredProperty(element, propertyName);
        if (value.ValueKind == JsonValueKind.Number)
        {
            try
            {
                return value.GetDouble();
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException)
            {
                throw new InvalidDataException($"{propertyName}が数値ではありません。", ex);
            }
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString();
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidDataException($"{propertyName}が数値ではありません。");

            try
            {
                // Invariant culture makes the dot the decimal separator on every machine, so "2.5"
                // reads as 2.5.
                return double.Parse(text, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                throw new InvalidDataException($"{propertyName}が数値ではありません。", ex);
            }
        }

        throw new InvalidDataException($"{propertyName}が数値ではありません。");
    }

    /// <summary>
    /// nullは <c>null</c>。空文字・<c>-</c>・<c>―</c>（通常ハイフン・全角ダーシ）は<b>未設定</b>とみなし <c>null</c> を返す。
    /// </summary>
    public static double? GetOptionalDouble(JsonElement element, string propertyName)
    {
        var raw = TryGetPropertyValue(element, propertyName);
        if (raw is null)
            return null;

        var value = raw.Value;
        if (value.ValueKind == JsonValueKind.Null)
            return null;

        if (value.ValueKind == JsonValueKind.Number)
        {
            try
            {
                return value.GetDouble();
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException)
            {
                throw new InvalidDataException($"{propertyName}が数値ではありません。", ex);
            }
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            // Trimming first lets padded markers such as " - " count as unset as well.
            var text = value.GetString()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // Ordinal comparison matches only these two exact characters; other dash characters
            // fall through to parsing and are reported as not numeric.
            if (string.Equals(text, "-", StringComparison.Ordinal)
                || string.Equals(text, "―", StringComparison.Ordinal))
                return null;

            try
            {
                return double.Parse(text, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                throw new InvalidDataException($"{propertyName}が数値ではありません。", ex);
            }
        }

        // Unlike a blank string, a boolean, array or object is an error rather than unset.
        throw new InvalidDataException($"{propertyName}が数値ではありません。");
    }
}
