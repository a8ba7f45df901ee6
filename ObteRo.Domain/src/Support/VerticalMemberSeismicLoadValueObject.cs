/*
 * Computes the seismic load on the vertical member as the horizontal seismic coefficient
 * multiplied by the duct weight over the span, plus the total support weight, plus an optional
 * additional load. For example, a coefficient of 0.6, a unit weight of 0.5, a span total of 4, a
 * weight of 1 and no additional load give 0.6 × (2 + 1) = 1.8.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;

namespace ObteRo.Domain.Support;

public sealed record VerticalMemberSeismicLoadValueObject
{
    /// <summary>
    /// 縦部材の地震荷重（KN）
    /// </summary>
    public double Value { get; }

    /// <summary>
    /// 縦部材に作用する地震荷重を計算し生成する
    /// </summary>
    /// <param name="horizontalSeismicCoefficient">
    /// 水平震度
    /// </param>
    /// <param name="busductUnitWeight">
    /// ダクト単位重量
    /// </param>
    /// <param name="seismicSupportSpan">
    /// 耐震支持間隔
    /// </param>
    /// <param name="supportTotalWeight">
    /// 支持材合計重量
    /// </param>
    public VerticalMemberSeismicLoadValueObject(
        HorizontalSeismicCoefficientValueObject horizontalSeismicCoefficient,
        UnitWeightValueObject busductUnitWeight,
        SeismicSupportSpanForStrengthCalculationValueObject seismicSupportSpan,
        TotalWeightValueObject supportTotalWeight,
		AdditionalSystemsLoadValueObject? additionalSystemsLoad = null)
    {
        ArgumentNullException.ThrowIfNull(horizontalSeismicCoefficient);
        ArgumentNullException.ThrowIfNull(busductUnitWeight);
        ArgumentNullException.ThrowIfNull(seismicSupportSpan);
        ArgumentNullException.ThrowIfNull(supportTotalWeight);

        // A null additional load counts as zero. Its SeismicLoad sits inside the parentheses, so
        // it is multiplied by the coefficient too.
        var calculatedValue =
            horizontalSeismicCoefficient.Value
            * (busductUnitWeight.Value * seismicSupportSpan.Total + supportTotalWeight.Value +
			(additionalSystemsLoad?.SeismicLoad ?? 0));

        // Overflow or NaN inputs reach this point silently, because double arithmetic does not
        // throw.
        if (double.IsNaN(calculatedValue) || double.IsInfinity(calculatedValue))
        {
            throw new ArgumentOutOfRangeException(
                nameof(Value),
                "地震荷重は有限の値である必要があります。");
        }

        // Zero is accepted; a negative result can only come from negative inputs.
        if (calculatedValue < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(Value),
                "地震荷重は0以上である必要があります。");
        }

        Value = calculatedValue;
    }
}
