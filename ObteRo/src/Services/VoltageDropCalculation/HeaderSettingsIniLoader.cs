/*
 * Reads header display names from an INI file embedded in the assembly and parses it with
 * IniParser. It returns a map from key to display name together with the keys in file order. Read
 * or parse failures are rethrown as InvalidOperationException. A missing section, a blank key or a
 * blank value raises InvalidDataException. The static constructor registers the code-page provider
 * so that code page 932 can be resolved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using IniParser.Model;
using IniParser.Parser;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;

namespace ObteRo.Services.VoltageDropCalculation;

public class HeaderSettingsIniLoader : IHeaderSettingsLoader
{
    private const string SectionName = "HeaderSettings";

    static HeaderSettingsIniLoader()
    {
        // Without this registration, Encoding.GetEncoding(932) throws on .NET Core and later.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public HeaderSettingsModel LoadIniFile()
    {
        IniData iniData = LoadHeaderSettingsIni();
        if (!iniData.Sections.ContainsSection(SectionName))
        {
            throw new InvalidDataException("INI ファイルにセクション 'HeaderSettings' が存在しません。");
        }
        KeyDataCollection keyDataCollection = iniData[SectionName];
        Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
        List<string> list = new List<string>(keyDataCollection.Count);
        foreach (KeyData item in keyDataCollection)
        {
            // Key names are trimmed, but values are kept as written once they pass the blank
            // check.
            string text = (item.KeyName?.Trim()) ?? "";
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new InvalidDataException("空のキー名があります。");
            }
            string text2 = item.Value ?? "";
            if (string.IsNullOrWhiteSpace(text2))
            {
                throw new InvalidDataException("'" + text + "' の表示名が空です。");
            }
            // If a key repeats, the dictionary keeps the last value while the order list receives
            // the key twice.
            dictionary[text] = text2;
            list.Add(text);
        }
        return new HeaderSettingsModel(dictionary, list);
    }

    private static IniData LoadHeaderSettingsIni()
    {
        try
        {
            using Stream stream = (Assembly.GetExecutingAssembly().GetManifestResourceStream("ObteRo.Data.Settings.HeaderSettings.ini")
                                   ?? throw new FileNotFoundException("埋め込みリソースが見つかりません: ObteRo.Data.Settings.HeaderSettings.ini"));
            // A byte order mark in the resource takes precedence over code page 932. For example,
            // a UTF-8 BOM makes the reader decode the text as UTF-8.
            using (StreamReader streamReader = new StreamReader(stream, Encoding.GetEncoding(932), detectEncodingFromByteOrderMarks: true))
            {
                string data = streamReader.ReadToEnd();
                return new IniDataParser().Parse(data);
            }
        }
        catch (Exception innerException)
        {
            // The wrapper also covers the FileNotFoundException for a missing resource, so callers
            // see a single exception type with the cause kept as the inner exception.
            throw new InvalidOperationException("HeaderSettings.ini の読み込みエラー: " + innerException.Message, innerException);
        }
    }
}
