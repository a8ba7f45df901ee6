namespace ObteRo.Domain.Seismic
{
    /// <summary>
    /// 指定された地震強度を指定されたKsに基づいて水平地震係数を計算するドメインサービスです。
    /// </summary>
    public sealed class HorizontalSeismicCoefficientCalculatorDomainService
    {
        /// <summary>
        /// 指定された地震強度に基づいて水平地震係数を計算します。
        /// </summary>
        /// <param name="ks">地震強度を表すKs値。</param>
        /// <param name="z">ゾーン係数を表すZ値。</param>
        /// <returns>ゾーン係数を考慮した計算された水平地震係数。</returns>
        public double Calculate(double ks, double z)
        {
            // Multiplies Kh by Z with no range check, so any validation of the inputs falls to the
            // value objects that the callers wrap the operands and the result in. For example, 0.6
            // × 1.0 gives 0.6.
            return ks * z;
        }
    }
}
