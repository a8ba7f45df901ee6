/*
 * Accepts wiring-system text such as "3φ4W" and stores it as one of four enum values, throwing
 * ArgumentException for blank or unrecognized text. ParseToEnum normalizes the text first and then
 * matches it exactly. ToDisplayString writes the same four strings back, so a displayed value
 * parses to the same enum.
 */
namespace ObteRo.Domain.StructuralComponent
{
    /// <summary>
    /// 配線方式を表す値オブジェクト。
    /// </summary>
    public sealed record WiringSystemValueObject
    {
        private readonly WiringSystemEnum _value;

        /// <summary>
        /// 配線方式の列挙値。
        /// </summary>
        public WiringSystemEnum Value => _value;

        /// <summary>
        /// 表示用の文字列を取得する。
        /// </summary>
        /// <returns>表示用文字列。</returns>
        public string ToDisplayString()
        {
            // The empty-string arm is reached only by an enum value outside the four named ones,
            // which the string constructor never produces.
            return Value switch
            {
                WiringSystemEnum.SinglePhaseTwoWire => "1φ2W",
                WiringSystemEnum.SinglePhaseThreeWire => "1φ3W",
                WiringSystemEnum.ThreePhaseThreeWire => "3φ3W",
                WiringSystemEnum.ThreePhaseFourWire => "3φ4W",
                _ => String.Empty
            };
        }

        /// <summary>
        /// 配線方式文字列から生成する。
        /// </summary>
        /// <param name="wiringText">配線方式文字列。</param>
        public WiringSystemValueObject(string wiringText)
        {
            this._value = ParseToEnum(wiringText);
        }

        /// <summary>
        /// 文字列を配線方式列挙値へ変換する。
        /// </summary>
        /// <param name="wiringText">変換対象文字列。</param>
        /// <returns>変換した配線方式列挙値。</returns>
        private static WiringSystemEnum ParseToEnum(string wiringText)
        {
            if (String.IsNullOrWhiteSpace(wiringText))
            {
                throw new ArgumentException("配線方式が空です", nameof(wiringText));
            }

            // Matching is exact after normalization: " 3Φ4w " becomes "3φ4W" and maps to
            // ThreePhaseFourWire, while forms such as "3P4W" throw.
            var normalized = Normalize(wiringText);

            // 値と enum を明示的に対応させる
            return normalized switch
            {
                "3φ4W" => WiringSystemEnum.ThreePhaseFourWire,
                "3φ3W" => WiringSystemEnum.ThreePhaseThreeWire,
                "1φ3W" => WiringSystemEnum.SinglePhaseThreeWire,
                "1φ2W" => WiringSystemEnum.SinglePhaseTwoWire,
                _ => throw new ArgumentException($"不正な配線方式: {wiringText}", nameof(wiringText))
            };
        }

        /// <summary>
        /// 配線方式文字列を正規化する。
        /// </summary>
        /// <param name="text">変換対象文字列。</param>
        /// <returns>正規化後の文字列。</returns>
        private static string Normalize(string text)
        {
            // Only the capital Φ and the lowercase w are folded; other variants of the phase
            // symbol or of the digits pass through unchanged and fail the match.
            return text
                // 半角スペース除去
                .Replace(" ", string.Empty, StringComparison.Ordinal)

                // 全角スペース除去
                .Replace("　", string.Empty, StringComparison.Ordinal)

                .Replace("Φ", "φ", StringComparison.Ordinal)
                .Replace("w", "W", StringComparison.Ordinal);
        }
    }
}
