/*
 * Holds a vertical seismic coefficient that must be finite and strictly positive, and classifies
 * it as short-term or long-term for allowable stress. Because the constructor rejects any other
 * value, ToAllowableStressTerm can compare directly without further checks.
 */
using ObteRo.Domain.Support;

namespace ObteRo.Domain.Seismic;

/// <summary>
/// 垂直震度係数を表します。
/// </summary>
public sealed record VerticalSeismicCoefficientValueObject
{
    // 短期/長期の閾値。
    private const double ShortTermThresholdKv = 0.5;

    /// <summary>
    /// 垂直震度係数を取得する。
    /// </summary>
    public double Value { get; }

    /// <summary>
    /// <see cref="VerticalSeismicCoefficientValueObject"/> の新しいインスタンスを初期化する。
    /// </summary>
    /// <param name="value">垂直震度係数。</param>
    public VerticalSeismicCoefficientValueObject(double value)
    {
        // NaN must be caught here, because every comparison with NaN is false and it would
        // otherwise pass the positivity check below.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "垂直震度は有限の値である必要があります。");
        }

        if (value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "垂直震度は0より大きい値である必要があります。");
        }

        Value = value;
    }

    /// <summary>
    /// 垂直震度の値から許容応力度の期間種別を判定して返す。
    /// </summary>
    /// <returns>短期の場合は <see cref="AllowableStressTermEnum.ShortTerm"/>、長期の場合は <see cref="AllowableStressTermEnum.LongTerm"/>。</returns>
    public AllowableStressTermEnum ToAllowableStressTerm()
    {
        // The threshold is inclusive: 0.5 gives ShortTerm, while 0.49 gives LongTerm.
        return Value >= ShortTermThresholdKv
            ? AllowableStressTermEnum.ShortTerm
            : AllowableStressTermEnum.LongTerm;
    }
}
