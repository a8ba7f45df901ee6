/*
 * Loads route length defaults from INI text, either an embedded resource or a caller's string, and
 * both paths share one parser. Parse requires the section and both keys, reads each value as a
 * double and rejects values at or below zero. Parsing errors surface as InvalidDataException,
 * FormatException or FileNotFoundException, and any other failure while reading the resource is
 * wrapped in InvalidOperationException.
 */
using IniParser;
using IniParser.Model;
using IniParser.Parser;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using ObteRo.Models.Routing.Settings;

namespace ObteRo.Services.Routing.Settings;

public sealed class RouteLengthSettingsIniLoader : IRouteLengthSettingsProvider
{
    private const string DefaultResourceName =
        "ObteRo.Data.Settings.RouteLengthSettings.ini";

    private const string SectionName = "RouteLengthSettings";
    /// <summary>
    /// Key names come from the model's property names via nameof, so renaming a property changes
    /// the key the INI file must contain.
    /// </summary>
    private const string KeyCreate = nameof(RouteLengthSettings.DefaultCreateRouteLengthMm);
    private const string KeyStretch = nameof(RouteLengthSettings.DefaultStretchRouteLengthMm);

    // ------------------------------- Public API -------------------------------

    public RouteLengthSettings Get() => LoadFromEmbeddedResource(DefaultResourceName);

    /// <summary>
    /// アセンブリ埋め込みリソースから ini を読み込みます。
    /// 例: LoadFromEmbeddedResource("ObteRo.Data.Settings.RouteLengthSettings.ini")
    /// </summary>
    public RouteLengthSettings LoadFromEmbeddedResource(string resourceName)
    {
        // The catch filter lets the three expected exception types through unchanged and wraps
        // only unexpected ones, so callers see validation errors directly.
        try
        {
            // A missing resource becomes FileNotFoundException, which the filter does not wrap.
            using var stream =
                Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
                ?? throw new FileNotFoundException(
                    $"埋め込みリソースが見つかりません: {resourceName}");

            using var reader = new StreamReader(stream);
            return Parse(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is not InvalidDataException
                                    and not FormatException
                                    and not FileNotFoundException)
        {
            throw new InvalidOperationException(
                $"RouteLengthSettings.ini の読み込み中にエラーが発生しました: {ex.Message}", ex);
        }
    }

    /// <summary>INI 文字列から直接読み込みます。</summary>
    public RouteLengthSettings LoadFromText(string iniText)
    {
        // Blank text is rejected here; the embedded path has no such check, so an empty resource
        // fails later in Parse with the missing-section error.
        if (string.IsNullOrWhiteSpace(iniText))
            throw new InvalidDataException("INI コンテンツが空です。");

        return Parse(iniText);
    }

    // ------------------------------- Private Helpers -------------------------


    private static RouteLengthSettings Parse(string iniText)
    {
        var parser = new IniDataParser();
        IniData data = parser.Parse(iniText);

        // Checking the section first lets RequireKey index the section without guarding it.
        if (!data.Sections.ContainsSection(SectionName))
            throw new InvalidDataException(
                $"INI ファイルにセクション '{SectionName}' が存在しません。");

        string createText = RequireKey(data, SectionName, KeyCreate);
        string stretchText = RequireKey(data, SectionName, KeyStretch);

        double createLength = ParseDouble(createText, KeyCreate);
        double stretchLength = ParseDouble(stretchText, KeyStretch);

        // Zero is rejected as well as negatives: a value of 0 throws here.
        if (createLength <= 0)
            throw new InvalidDataException(
                $"{KeyCreate} は 0 より大きい必要があります: {createLength}");

        if (stretchLength <= 0)
            throw new InvalidDataException(
                $"{KeyStretch} は 0 より大きい必要があります: {stretchLength}");

        return new RouteLengthSettings
        {
            DefaultCreateRouteLengthMm = createLength,
            DefaultStretchRouteLengthMm = stretchLength,
        };
    }

    private static string RequireKey(IniData iniData, string sectionName, string keyName)
    {
        if (!iniData[sectionName].ContainsKey(keyName))
            throw new InvalidDataException(
                $"'{sectionName}' セクションに '{keyName}' キーが存在しません。");

        return iniData[sectionName][keyName];
    }

    private static double ParseDouble(string valueText, string keyName)
    {
        // Thousands separators and exponents are allowed; for example "1,500.5" reads as 1500.5
        // and "1e3" as 1000 under the invariant culture.
        const NumberStyles Styles =
            NumberStyles.AllowLeadingWhite
            | NumberStyles.AllowTrailingWhite
            | NumberStyles.AllowLeadingSign
            | NumberStyles.AllowDecimalPoint
            | NumberStyles.AllowThousands
            | NumberStyles.AllowExponent;

        // 1. INI の標準である InvariantCulture を優先する
        if (double.TryParse(valueText, Styles, CultureInfo.InvariantCulture, out double v))
            return v;

        // 2. Invariant でパースできない場合のフォールバック
        if (double.TryParse(valueText, Styles, CultureInfo.CurrentCulture, out double v2))
            return v2;

        // Reached only when neither the invariant nor the current culture can parse the text.
        throw new FormatException($"'{keyName}' の値が数値として無効です: {valueText}");
    }
}
