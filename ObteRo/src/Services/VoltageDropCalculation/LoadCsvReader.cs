/*
 * Reads a comma-separated UTF-8 load list into LoadImportRecord values. Read opens a
 * TextFieldParser and takes the first row as headers. It finds the five fixed columns by trimmed,
 * case-insensitive name, then maps every later row that has content to a record. Text cells are
 * trimmed, and the floor is NFKC-normalised with all whitespace removed. The unit becomes a
 * power-capacity type, while capacity and demand factor become doubles, NaN when no leading number
 * is found. A missing required column fails the whole import instead of skipping rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ObteRo.Models.VoltageDropCalculation.Import;
using static ObteRo.Models.VoltageDropCalculation.LoadModel;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using Microsoft.VisualBasic.FileIO;

namespace ObteRo.Services.VoltageDropCalculation
{
    public sealed class LoadCsvReader : ILoadCsvReader
    {
        // ---- 固定ヘッダー（別名は受けない） ----
        private const string Header_LoadName = "負荷名称";
        private const string Header_Floor = "フロア";
        private const string Header_LoadCapacity = "負荷容量";
        private const string Header_Unit = "単位";
        private const string Header_DemandFactor = "需要率";

        public IReadOnlyList<LoadImportRecord> Read(string filePath)
        {
            ValidatePath(filePath);
            using var parser = CreateParser(filePath);

            var headers = ReadHeaders(parser);
            // A file with no header row yields an empty list instead of an exception, and a header
            // row with no data rows also ends with an empty list.
            if (headers.Length == 0)
                return [];

            // 必要な列が見つからない場合は例外となる
            var index = ResolveRequiredIndexes(headers);

            var records = new List<LoadImportRecord>();
            while (!parser.EndOfData)
            {
                var fields = parser.ReadFields();
                if (fields is null) continue;

                // A row is dropped only when its name, floor, capacity and demand cells are all
                // blank. The unit cell is not checked, so a row holding only a unit is still
                // skipped.
                if (IsBlankDataRow(fields, index))
                    continue;

                // 1行ずつ確実に登録
                records.Add(MapToRecord(fields, index));
            }
            return records;
        }

        /// <summary>入力パスの空チェック</summary>
        private void ValidatePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("filePath is empty.", nameof(filePath));
        }

        /// <summary>CSV パーサーの生成</summary>
        private TextFieldParser CreateParser(string path)
        {
            var parser = new TextFieldParser(path, Encoding.UTF8)
            {
                HasFieldsEnclosedInQuotes = true,
                TrimWhiteSpace = false
            };
            parser.SetDelimiters(",");
            return parser;
        }

        /// <summary>ヘッダ行を読み取る</summary>
        private string[] ReadHeaders(TextFieldParser parser)
        {
            // For an empty file the parser reports EndOfData, so this returns an empty array and
            // Read stops before resolving any column.
            return parser.EndOfData ? [] : parser.ReadFields() ?? [];
        }

        /// <summary>必要なヘッダー（列）が見つからない場合は例外を投げる</summary>
        private ColumnIndexes ResolveRequiredIndexes(string[] headers)
        {
            // これらが見つからなかった時点で「インポート失敗」とする
            var iNameRow = FindIndex(headers, Header_LoadName);
            var iFloor = FindIndex(headers, Header_Floor);
            var iCapacity = FindIndex(headers, Header_LoadCapacity);
            var iUnit = FindIndex(headers, Header_Unit);
            var iDemand = FindIndex(headers, Header_DemandFactor);

            // 失敗検出のために例外を投げる
            if (iNameRow < 0 || iFloor < 0 || iCapacity < 0 || iUnit < 0 || iDemand < 0)
                throw new InvalidOperationException("CSV ヘッダーに必要な列（負荷名称/フロア/負荷容量/単位/需要率）のいずれかが見つかりません。");

            return new ColumnIndexes(
                LoadName: iNameRow,
                Floor: iFloor,
                Capacity: iCapacity,
                CapacityUnit: iUnit,
                DemandFactor: iDemand);
        }

        /// <summary>完全にブランク行か判定</summary>
        private bool IsBlankDataRow(string[] fields, ColumnIndexes index)
        {
            // 名称が無い行も、ここでは除外せず取り込みに含める
            string name = GetField(fields, index.LoadName);
            string floor = GetField(fields, index.Floor);
            string capacity = GetField(fields, index.Capacity);
            string demand = GetField(fields, index.DemandFactor);

            // 全項目が空の場合のみスキップ（他に意味のあるデータがある場合は、名称がなくても取り込む）
            return string.IsNullOrWhiteSpace(name)
                && string.IsNullOrWhiteSpace(floor)
                && string.IsNullOrWhiteSpace(capacity)
                && string.IsNullOrWhiteSpace(demand);
        }

        /// <summary>1行を LoadImportRecord（インポート用レコード）に変換</summary>
        private LoadImportRecord MapToRecord(string[] fields, ColumnIndexes index)
        {
            string loadName = GetField(fields, index.LoadName).Trim() ?? string.Empty;
            string floor = RemoveAllSpaces(NormalizeString(GetField(fields, index.Floor)));
            string capRaw = GetField(fields, index.Capacity);
            string unitRaw = GetField(fields, index.CapacityUnit);
            string demandRaw = GetField(fields, index.DemandFactor);

            // The key is NFKC-normalised, stripped of whitespace and upper-cased, so "kW", "ｋＷ" or
            // " kw " all become "KW" and map to Watt. Anything else, including an empty cell,
            // becomes Unknown.
            var unit = ToUnitKey(unitRaw);
            var powerCapType = unit switch
            {
                "KW" => PowerCapacityType.Watt,
                "KVA" => PowerCapacityType.VoltAmpare,
                _ => PowerCapacityType.Unknown
            };
            // Spaces are removed before parsing, so "1 234" reads as 1234. Trailing text after the
            // number is ignored, so "75%" gives 75.
            double capParsed = TryParseLeadingNumber(RemoveAllSpaces(capRaw));
            double demandParsed = TryParseLeadingNumber(RemoveAllSpaces(demandRaw));

            return new LoadImportRecord(loadName, floor, capParsed, powerCapType, demandParsed);
        }

        // ---------- 指定ヘッダー配列から「指定した名前」を探し index を返す ----------
        private int FindIndex(string[] headerRow, string targetHeader)
        {
            // Returns the first matching column, so with duplicate headers the leftmost one wins;
            // -1 when none match.
            return Array.FindIndex(headerRow, h => string.Equals(h?.Trim(), targetHeader, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>指定インデックスから安全にフィールドを取得</summary>
        private string GetField(string[] fields, int index)
        {
            // Rows shorter than the header row give "" for the missing cells instead of throwing.
            if (index < 0 || index >= fields.Length) return "";
            return fields[index]?.Trim() ?? "";
        }

        #region --- 文字列正規化 / 数値パース系 ---

        /// <summary>NFKC 正規化（全角→半角）を行う</summary>
        private string NormalizeString(string input) => (input ?? string.Empty).Normalize(NormalizationForm.FormKC);

        /// <summary>半角/全角スペースを除去</summary>
        private string RemoveAllSpaces(string input) => string.IsNullOrEmpty(input) ? string.Empty : Regex.Replace(input, @"\s|\u3000", string.Empty);

        /// <summary>「単位」文字列をキー化（正規化・空白除去・大文字化）</summary>
        private string ToUnitKey(string rawUnitText)
        {
            string singleLineString = RemoveAllSpaces(NormalizeString(rawUnitText));
            return singleLineString.ToUpperInvariant();
        }

        /// <summary>先頭から数値形式（12.3 等）を抜き出してパース。失敗時は NaN を返す</summary>
        private double TryParseLeadingNumber(string input)
        {
            // Empty input yields NaN, which MapToRecord stores as it is.
            if (string.IsNullOrWhiteSpace(input)) return double.NaN;
            string text = input.TrimStart();

            char firstChar = text[0];
            // 数値始まりでなければ NaN
            if (!char.IsDigit(firstChar) && firstChar != '.') return double.NaN;

            // 例：1234.56 や 12.345 といった数値部をマッチ
            Match matchedResult = Regex.Match(text, @"^(([1-9]\d{0,2}(?:,\d{3})+(?![\d,])(?:\.\d+)?)|\d+(?:[.,]\d+)?)");
            if (!matchedResult.Success) return double.NaN;

            // Trace: "1,234.5kW" matches group 2 and its commas are dropped, giving 1234.5. "12,5"
            // fails group 2, so its comma becomes a decimal point, giving 12.5.
            string numberText = matchedResult.Groups[2].Success
                ? matchedResult.Groups[1].Value.Replace(",", string.Empty)
                : matchedResult.Groups[1].Value.Replace(',', '.');
            if (!double.TryParse(numberText, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return double.NaN;
            return value;
        }
        #endregion

        /// <summary>必要な各列のインデックス</summary>
        /// <param name="LoadName">負荷名称の列インデックス</param>
        /// <param name="Floor">フロアの列インデックス</param>
        /// <param name="Capacity">負荷容量の列インデックス</param>
        /// <param name="CapacityUnit">単位の列インデックス</param>
        /// <param name="DemandFactor">需要率の列インデックス</param>
        private readonly record struct ColumnIndexes (
            int LoadName,
            int Floor,
            int Capacity,
            int CapacityUnit,
            int DemandFactor);
    }
}
