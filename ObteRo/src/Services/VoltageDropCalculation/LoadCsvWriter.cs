/*
 * Writes load records to a CSV whose header texts and column order come from HeaderSettings.ini
 * through HeaderSettingsIniLoader. The loaded map's keys set the column order and its values the
 * header text. The five keys in _requiredForExport must be present, or an exception is thrown
 * before the file is opened. Each record fills those five columns, other configured columns stay
 * empty, and the output uses code page 932.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ObteRo.Models.VoltageDropCalculation.Export;
using static ObteRo.Models.VoltageDropCalculation.LoadModel;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;

namespace ObteRo.Services.VoltageDropCalculation
{
    public class LoadCsvWriter : ILoadCsvWriter
    {
        /// <summary>
        /// A record name equal to this text is exported as an empty cell, the same as a blank name.
        /// </summary>
        private const string PlaceholderName = "名称未設定";

        private static readonly string[] _requiredForExport =
        {
            "LoadName", "Floor",
            "LoadCapacity", "Unit",
            "DemandFactor"
        };

        private readonly HeaderSettingsIniLoader _headerLoader = new();

        public void Write(string filePath,
                      IEnumerable<LoadExportRecord> exportRecords)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("filePath is empty.", nameof(filePath));

            var headers = _headerLoader.LoadIniFile();

            var keys = headers.Keys;

            var missing = _requiredForExport.Where(k => !headers.ContainsKey(k)).ToArray();
            if (missing.Length > 0)
                throw new InvalidDataException(
                    $"HeaderSettings.ini に必要キーがありません: {string.Join(", ", missing)}");

            // ---- ファイル出力 ----
            using var writer = new StreamWriter(filePath, false, Encoding.GetEncoding(932));

            // The same keys sequence drives both the header row and BuildColumnIndex, which keeps
            // header positions and value positions aligned.
            var csvHeaders = keys.Select(k => headers[k]).ToArray();

            writer.WriteLine(string.Join(",",
                csvHeaders.Select(CsvWriteHelper.EscapeCsv)));

            var columnIndex = CsvWriteHelper.BuildColumnIndex(keys);

            foreach (var record in exportRecords)
            {
                // Cells for configured keys other than the five set below stay null, and
                // string.Join writes them as empty fields.
                var row = new string[csvHeaders.Length];
                CsvWriteHelper.SetColumn(row, columnIndex, "LoadName", NormalizeName(record.LoadName));
                CsvWriteHelper.SetColumn(row, columnIndex, "Floor", record.FloorName ?? string.Empty);
                CsvWriteHelper.SetColumn(row, columnIndex, "LoadCapacity", CsvWriteHelper.FormatDouble(record.Capacity));
                // "kW" and "kVA" are the texts LoadCsvReader upper-cases back to Watt and
                // VoltAmpare, so units survive a round trip; Unknown is written as an empty cell.
                CsvWriteHelper.SetColumn(row, columnIndex, "Unit", record.CapacityUnit switch
                {
                    PowerCapacityType.Watt => "kW",
                    PowerCapacityType.VoltAmpare => "kVA",
                    _ => string.Empty
                });
                CsvWriteHelper.SetColumn(row, columnIndex, "DemandFactor", CsvWriteHelper.FormatDouble(record.DemandFactor));

                writer.WriteLine(string.Join(",", row));
            }
        }
        private static string NormalizeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            var trimmed = name.Trim();
            return string.Equals(trimmed, PlaceholderName, StringComparison.Ordinal)
                ? string.Empty
                : trimmed;
        }
    }
}
