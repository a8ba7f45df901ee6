namespace ObteRo.Domain.Seismic
{
    /// <summary>
    /// 指定された地震係数と地震地域係数から垂直地震震度係数(Kvz)を計算するドメインサービスです。
    /// </summary>
    public sealed class VerticalSeismicCoefficientCalculatorDomainService
    {
        /// <summary>
        /// 指定された地震係数と地震地域係数から垂直地震震度係数(Kvz)を計算します。
        /// </summary>
        /// <param name="kv">垂直地震係数。Kvz = Kv × Z。</param>
        /// <param name="z">地震地域係数。</param>
        /// <returns>計算された垂直地震震度係数(Kvz)。</returns>
        public double Calculate(double kv, double z)
        {
            // This is the same product as the horizontal case. For example, 0.3 × 0.9 gives 0.27.
            return kv * z;
        }
    }
}
