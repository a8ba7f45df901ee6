/*
 * Turns rated-current text or a number into one of a fixed set of enum values, and rejects
 * anything else with ArgumentException. Both the constructor and FromDouble end in ParseToEnum.
 * ParseToEnum strips half-width and full-width spaces through Normalize and then matches the exact
 * digit string. An instance can therefore only hold a listed value, and record equality compares
 * that one enum field.
 */
using System.Globalization;


namespace ObteRo.Domain.StructuralComponent
{
    /// <summary>
    /// 定格電流を表す値オブジェクト。
    /// </summary>
    public sealed record RatedCurrentValueObject
    {
        private readonly RatedCurrentEnum _value;

        /// <summary>
        /// 定格電流の列挙値。
        /// </summary>
        public RatedCurrentEnum Value => _value;

        /// <summary>
        /// 表示用の文字列を取得する。
        /// </summary>
        /// <returns>表示用文字列。</returns>
        public string ToDisplayString()
        {
            // Shows the enum's underlying integer, not the text it was parsed from, so the output
            // depends on how the enum values are numbered.
            return ((int)Value).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 定格電流文字列から生成する。
        /// </summary>
        /// <param name="currentText">定格電流文字列。</param>
        public RatedCurrentValueObject(string currentText)
        {
            this._value = ParseToEnum(currentText);
        }

        /// <summary>
        /// 数値から生成する。
        /// </summary>
        /// <param name="value">定格電流値。</param>
        /// <returns>生成した定格電流オブジェクト。</returns>
        public static RatedCurrentValueObject FromDouble(double value)
        {
            // Rounds half away from zero before matching, so 1249.5 becomes 1250, while 599.4
            // becomes 599 and then fails as unlisted. NaN, or a value beyond the Int32 range,
            // makes Convert.ToInt32 throw OverflowException.
            var rounded = Convert.ToInt32(Math.Round(value, MidpointRounding.AwayFromZero));
            return new RatedCurrentValueObject(rounded.ToString());
        }

        /// <summary>
        /// 文字列を定格電流列挙値へ変換する。
        /// </summary>
        /// <param name="currentText">変換対象文字列。</param>
        /// <returns>変換した定格電流列挙値。</returns>
        private static RatedCurrentEnum ParseToEnum(string currentText)
        {
            // Null, empty and whitespace-only text is rejected here, before Normalize would call
            // Replace on a null string.
            if (String.IsNullOrWhiteSpace(currentText))
            {
                throw new ArgumentException("定格電流が空です", nameof(currentText));
            }

            // Only spaces are removed, so " 1 000 " becomes "1000" and maps to A1000. Text such as
            // "1,000" or "1000A" still reaches the default arm and throws.
            var normalized = Normalize(currentText);

            // 値と enum を明示的に対応させる
            return normalized switch
            {
                "600" => RatedCurrentEnum.A600,
                "630" => RatedCurrentEnum.A630,
                "800" => RatedCurrentEnum.A800,
                "1000" => RatedCurrentEnum.A1000,
                "1200" => RatedCurrentEnum.A1200,
                "1250" => RatedCurrentEnum.A1250,
                "1500" => RatedCurrentEnum.A1500,
                "1600" => RatedCurrentEnum.A1600,
                "2000" => RatedCurrentEnum.A2000,
                "2500" => RatedCurrentEnum.A2500,
                "3000" => RatedCurrentEnum.A3000,
                "3150" => RatedCurrentEnum.A3150,
                "3500" => RatedCurrentEnum.A3500,
                "4000" => RatedCurrentEnum.A4000,
                "4500" => RatedCurrentEnum.A4500,
                "5000" => RatedCurrentEnum.A5000,
                "5500" => RatedCurrentEnum.A5500,
                "6000" => RatedCurrentEnum.A6000,
                _ => throw new ArgumentException($"不正な定格電流: {currentText}", nameof(currentText))
            };
        }

        /// <summary>
        /// 定格電流文字列を正規化する。
        /// </summary>
        /// <param name="text">変換対象文字列。</param>
        /// <returns>正規化後の文字列。</returns>
        private static string Normalize(string text)
        {
            return text
                // 半角スペース除去
                .Replace(" ", string.Empty, StringComparison.Ordinal)

                // 全角スペース除去
                .Replace("　", string.Empty, StringComparison.Ordinal);
        }
    }
}
