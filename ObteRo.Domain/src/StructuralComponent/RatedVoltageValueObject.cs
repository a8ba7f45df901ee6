/*
 * Holds a rated voltage that is always 600, 3600 or 7200, checked by Validate whether it comes
 * from an integer or from text. The text path rejects blank input, strips spaces, commas and the
 * letter V through Normalize, and parses with Int32.TryParse. It then passes the number to the
 * same Validate. Both constructors therefore share one rule and throw ArgumentException on any
 * other value.
 */
namespace ObteRo.Domain.StructuralComponent
{
    /// <summary>
    /// 定格電圧を表す値オブジェクト。
    /// </summary>
    public sealed record RatedVoltageValueObject
    {
        /// <summary>
        /// 600V
        /// </summary>
        public const Int32 V600 = 600;

        /// <summary>
        /// 3600V
        /// </summary>
        public const Int32 V3600 = 3600;

        /// <summary>
        /// 7200V
        /// </summary>
        public const Int32 V7200 = 7200;

        /// <summary>
        /// Set once in a constructor after validation; record equality compares this field, so two
        /// instances built for 3600 are equal.
        /// </summary>
        private readonly Int32 _value;

        /// <summary>
        /// 定格電圧値を取得する。
        /// </summary>
        public Int32 Value => _value;

        /// <summary>
        /// 標準の定格電圧を取得する。
        /// </summary>
        public static RatedVoltageValueObject Default600V
            => new RatedVoltageValueObject(V600);

        /// <summary>
        /// 定格電圧値を指定して生成する。
        /// </summary>
        /// <param name="ratedVoltage">定格電圧値</param>
        public RatedVoltageValueObject(Int32 ratedVoltage)
        {
            this._value = Validate(ratedVoltage);
        }

        /// <summary>
        /// 定格電圧文字列を指定して生成する。
        /// </summary>
        /// <param name="voltageText">定格電圧文字列</param>
        /// <exception cref="ArgumentException">
        /// 定格電圧文字列からInt32型の定格電圧値に変換できなかった場合。
        /// </exception>
        public RatedVoltageValueObject(String voltageText)
        {
            this._value = ParseToInt(voltageText);
        }

        /// <summary>
        /// 表示用の文字列を取得する。
        /// </summary>
        /// <returns>表示用文字列。</returns>
        public String ToDisplayString()
            => $"{Value}V";

        /// <summary>
        /// 高圧変圧器側の定格電圧として選択可能かどうかを判定する。
        /// </summary>
        public Boolean IsSelectableHighVoltage()
        {
            // Of the three allowed values, only 3600 and 7200 qualify; 600 returns false.
            switch (Value)
            {
                case V3600:
                case V7200:
                    return true;
                default:
                    return false;
            }

        }

        /// <summary>
        /// 定格電圧文字列をInt32型の定格電圧値に変換する。
        /// </summary>
        private static Int32 ParseToInt(String voltageText)
        {
            if (String.IsNullOrWhiteSpace(voltageText))
            {
                throw new ArgumentException("定格電圧が空です", nameof(voltageText));
            }

            String normalized = Normalize(voltageText);

            // Parsing follows the current culture's integer rules after Normalize has removed
            // commas and V. So "7,200 V" arrives as "7200" and passes, while "3.6kV" leaves "3.6k"
            // and fails here.
            if (!Int32.TryParse(normalized, out Int32 ratedVoltage))
            {
                throw new ArgumentException($"不正な定格電圧: {voltageText}", nameof(voltageText));
            }

            return Validate(ratedVoltage);
        }

        /// <summary>
        /// 定格電圧値を検証する。
        /// </summary>
        private static Int32 Validate(Int32 ratedVoltage)
        {
            // Any value other than the three constants throws, so 6600 or 0 cannot be held even
            // though Int32 allows them.
            switch (ratedVoltage)
            {
                case V600:
                case V3600:
                case V7200:
                    return ratedVoltage;
                default:
                    throw new ArgumentException(
                $"不正な定格電圧: {ratedVoltage}",
                nameof(ratedVoltage));
            }
        }

        /// <summary>
        /// 定格電圧文字列を正規化する。
        /// </summary>
        /// <param name="text">変換対象文字列。</param>
        /// <returns>正規化後の文字列。</returns>
        private static String Normalize(String text)
        {
            // The V replacements ignore case, so "600 v", "600Ｖ" and "600V" all become "600".
            return text
                .Replace(" ", String.Empty, StringComparison.Ordinal)
                .Replace("　", String.Empty, StringComparison.Ordinal)
                .Replace(",", String.Empty, StringComparison.Ordinal)
                .Replace("Ｖ", String.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("V", String.Empty, StringComparison.OrdinalIgnoreCase);
        }
    }
}
