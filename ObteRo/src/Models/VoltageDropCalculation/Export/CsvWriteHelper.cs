/*
 * Builds CSV rows: a key-to-column map is made once, SetColumn writes escaped values into row
 * cells by key, and FormatDouble gives culture-independent number text.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ObteRo.Models.VoltageDropCalculation.Export;

/// <summary>
/// CSV出力の共通処理
/// </summary>
public static class CsvWriteHelper
{
    /// <summary>
    /// カンマ・ダブルクォート・改行を含む値をダブルクォートで囲む（内部の " は "" にする）。null は空文字。
    /// </summary>
    public static string EscapeCsv(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Values without a comma, quote or line break pass through unchanged; 5"x becomes "5""x".
        if (value.IndexOfAny([',', '"', '\r', '\n']) < 0) return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// キー → 列番号の辞書を作る。同じキーが2回あれば後の列になる。
    /// </summary>
    public static Dictionary<string, int> BuildColumnIndex(IReadOnlyList<string> keys)
    {
        // Ordinal comparison makes key lookup case-sensitive.
        var columnIndex = new Dictionary<string, int>(System.StringComparer.Ordinal);
        for (int i = 0; i < keys.Count; i++)
        {
            columnIndex[keys[i]] = i;
        }
        return columnIndex;
    }

    /// <summary>
    /// キーの列にエスケープした値を入れる。キーが無ければ何もしない。
    /// </summary>
    public static void SetColumn(string[] row, IReadOnlyDictionary<string, int> columnIndex, string key, string? value)
    {
        if (columnIndex.TryGetValue(key, out int index))
        {
            // The row must be at least as long as the key list the map was built from.
            row[index] = EscapeCsv(value);
        }
    }

    /// <summary>
    /// NaN は空文字、それ以外はカルチャに依らない表記にする。
    /// </summary>
    public static string FormatDouble(double value)
    {
        // Example: 1.5 stays 1.5 even where the culture uses a decimal comma.
        return double.IsNaN(value) ? string.Empty : value.ToString(CultureInfo.InvariantCulture);
    }
}
