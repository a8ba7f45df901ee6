/*
 * Defines the shapes read from cable data JSON: a root holding lists of cable specifications,
 * size-to-label entries and wiring-to-cable-type pairs. Each size entry parses the raw "CableSize"
 * string into a numeric Size and Count, and both the serialised value and the display label are
 * rebuilt from those numbers, so the JSON text itself is not kept.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ObteRo.Models.VoltageDropCalculation
{
    public class CableModels
    {
        public class CableSpecification
        {
            public string Phase { get; set; }
            public string BusductSpec { get; set; }
            public string BusductSize { get; set; }
            public int Frequency { get; set; }
            public double Resistance { get; set; }
            public double Reactance { get; set; }
            public string Material { get; set; } = string.Empty;
        }


        public class SizeToLabelMapEntry
        {
            /// <summary>
            /// JSON の "60mm²x" / "60mm²" などを読み込み、可能な部分だけ Double/Int にパースします。
            /// </summary>
            [JsonPropertyName("CableSize")]
            public string CableSizeRaw
            {
                // Rebuilt from the parsed numbers, so "60mm²" read in is written back as
                // "60mm²x1".
                get => $"{Size}mm²x{Count}";
                set
                {
                    // Reset first, so an empty, null or unmatched value yields size 0 and count 1
                    // instead of values left over from an earlier assignment.
                    Size = 0;
                    Count = 1;  // デフォルト
                    if (!string.IsNullOrEmpty(value))
                    {
                        // 正規表現を使って mm² の後ろが数字なら抽出
                        var m = Regex.Match(value, @"(?<size>\d+(?:\.\d+)?)mm²(?:x(?<count>\d+))?");
                        // Only the first match is used; for "60mm²x3" size is 60 and count 3, and
                        // for "60mm²x" the count group does not match, so count stays 1.
                        if (m.Success)
                        {
                            if (double.TryParse(m.Groups["size"].Value, out var sz))
                                Size = sz;
                            if (m.Groups["count"].Success && int.TryParse(m.Groups["count"].Value, out var ct))
                                Count = ct;
                        }
                    }
                }
            }

            // ▼ ランタイムだけで計算したい場合は [JsonIgnore] で JSON読み込みから除外
            [JsonIgnore]
            public double Size { get; set; }

            /// <summary>
            /// Parsed as an int but stored as a double.
            /// </summary>
            [JsonIgnore]
            public double Count { get; set; }

            // 抵抗 / リアクタンス はそのまま対応
            public double Resistance { get; set; }
            public double Reactance { get; set; }

            // ▼ ランタイムだけで計算する表示用ラベル（JSON には含めない）
            [JsonIgnore]
            public string Label => $"{Size}mm²x{Count}";

            // コンボボックスに表示するテキスト
            public override string ToString() => Label;
        }

        public class WiringCableType
        {
            public string Wiring { get; set; }
            public string CableType { get; set; }
        }

        public class CableDataRoot
        {
            public List<CableSpecification> CableSpecifications { get; set; }
            public List<SizeToLabelMapEntry> SizeToLabelMap { get; set; }
            public List<WiringCableType> WiringCableType { get; set; }
        }


    }
}
