using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ObteRo.Converters;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Models.VoltageDropCalculation.Export;
using ObteRo.Services.VoltageDropCalculation.Interfaces;

namespace ObteRo.Services.VoltageDropCalculation
{
    /// <summary>
    /// 電圧降下計算書をCSV（Shift-JIS）に出力する。
    /// 系統図（メイン行とフッター行）のあとに、詳細テーブルのキャッシュにある系統ごとの計算結果を続ける。
    /// </summary>
    public class VoltageDropCsvExportService
    {
        private readonly IDetailTableCacheProvider _cacheProvider;
        private readonly FloorService _floorService;
        private readonly IRouteLengthCalculatorService _routeLengthCalculatorService;
        private readonly HeaderSettingsIniLoader _headerLoader;
        private readonly string _projectName;

        public VoltageDropCsvExportService(
            IDetailTableCacheProvider cacheProvider,
            FloorService floorService,
            IRouteLengthCalculatorService routeLengthCalculatorService,
            HeaderSettingsIniLoader headerLoader,
            string projectName)
        {
            _cacheProvider = cacheProvider;
            _floorService = floorService;
            _routeLengthCalculatorService = routeLengthCalculatorService;
            _headerLoader = headerLoader;
            _projectName = projectName ?? string.Empty;
        }

        public void Write(string filePath, ObservableCollection<SystemDiagramRowModel> mainRows, ObservableCollection<SystemDiagramRowModel> footerRows)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("filePath is empty.", nameof(filePath));

            // Read before the file is opened, so a bad ini never truncates an existing file.
            var headers = _headerLoader.LoadIniFile();
            var culture = CultureInfo.CurrentCulture;
            var systemKeys = footerRows.SelectMany(r => r.Footer.FooterCells.Keys).Distinct().ToList();
            var detailBySystem = _cacheProvider.DetailTableCache.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value);

            using var writer = new StreamWriter(filePath, false, Encoding.GetEncoding(932));
            WriteLine(writer, "物件名", _projectName);
            writer.WriteLine();

            // ---- 系統図 ----
            WriteLine(writer, new[] { headers["Floor"], "階高(mm)", headers["LoadName"], headers["LoadCapacity"], "亘長(m)" }
                .Concat(systemKeys.Select(key => GetSystemName(detailBySystem, key))));

            var capacityConverter = new LoadCapacityDisplayConverter();
            foreach (var row in mainRows.Where(r => !r.IsFooterRow))
            {
                var cells = new List<string>
                {
                    row.DisplayFloorName,
                    row.Floor == null ? string.Empty : CsvWriteHelper.FormatDouble(_floorService.GetFloorHeightMm(row.Floor)),
                    row.Load?.LoadName ?? string.Empty,
                    row.Load == null ? string.Empty : (string)capacityConverter.Convert(new object?[] { row.Load.Capacity, row.Load.PowerCapacity }, typeof(string), "1", culture),
                    row.Load == null ? string.Empty : CsvWriteHelper.FormatDouble(row.Load.RouteLength),
                };
                // A mark column shows "■"; a TR row shows "TR" in the columns of its systems.
                cells.AddRange(systemKeys.Select(key =>
                    row.MarkColumnElementId?.ToString() == key ? "■"
                    : row.IsTrRow && row.Cells.TryGetValue(key, out var cell) && cell.IsTrLabelVisible ? "TR"
                    : string.Empty));
                WriteLine(writer, cells);
            }

            var labelConverter = new FooterRowNameToLabelConverter();
            var footerCellConverter = new FooterRowCellConverter();
            foreach (var row in footerRows)
            {
                var cells = new List<string> { (string)labelConverter.Convert(row.Footer.RowName, typeof(string), null, culture), "", "", "", "" };
                cells.AddRange(systemKeys.Select(key => (string)footerCellConverter.Convert(
                    new object?[] { row.Footer.FooterCells.GetValueOrDefault(key), row.Footer.RowName }, typeof(string), null, culture)));
                WriteLine(writer, cells);
            }

            // ---- 系統ごとの詳細 ----
            var floors = _floorService.GetAllFloors();
            foreach (var key in systemKeys.Where(detailBySystem.ContainsKey))
            {
                var rows = detailBySystem[key];
                var startTerminal = rows.Select(r => r.TerminalPart).FirstOrDefault(t => t != null);
                writer.WriteLine();
                WriteLine(writer, "系統", GetSystemName(detailBySystem, key), "水平BUS長",
                    startTerminal == null ? string.Empty : CsvWriteHelper.FormatDouble(_routeLengthCalculatorService.ComputeHorizontalBusLength(startTerminal, floors)));
                WriteLine(writer, headers["LoadName"], "区間亘長(m)", "亘長(m)", "負荷電流(A)", "累積負荷電流(A)", "バスダクト仕様", "バスダクトサイズ",
                    "電圧降下(V)", "累積電圧降下(V)", "電圧降下率(%)", "許容電圧降下率(%)");
                // Only rows inside the calculated range (a section length was set) are written.
                foreach (var r in rows.Where(r => !double.IsNaN(r.Length)))
                {
                    WriteLine(writer, r.LoadName, CsvWriteHelper.FormatDouble(r.Length), CsvWriteHelper.FormatDouble(r.LengthTotal),
                        CsvWriteHelper.FormatDouble(r.LoadCurrent), CsvWriteHelper.FormatDouble(r.LoadCurrentTotal), r.BusductSpec, r.BusductSize,
                        CsvWriteHelper.FormatDouble(r.VoltageDrop), CsvWriteHelper.FormatDouble(r.VoltageDropTotal),
                        CsvWriteHelper.FormatDouble(r.VoltageDropRate), CsvWriteHelper.FormatDouble(r.AllowableVoltageDropRate));
                }
            }
        }

        /// <summary>
        /// 系統番号。詳細テーブルが無い系統はキー（ElementId の文字列）のまま。
        /// </summary>
        private static string GetSystemName(Dictionary<string, List<VoltageDropRowModel>> detailBySystem, string key)
        {
            return detailBySystem.TryGetValue(key, out var rows)
                ? rows.Select(r => r.TerminalPart?.SystemNumber).FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? key
                : key;
        }

        private static void WriteLine(StreamWriter writer, params string[] cells) => WriteLine(writer, (IEnumerable<string>)cells);

        private static void WriteLine(StreamWriter writer, IEnumerable<string> cells)
        {
            writer.WriteLine(string.Join(",", cells.Select(CsvWriteHelper.EscapeCsv)));
        }
    }
}
