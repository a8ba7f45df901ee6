/*
 * Derives a horizontal member's seismic load as the vertical seismic coefficient times the static
 * load, treats coefficients below the threshold as no load, and keeps only finite results that are
 * not negative.
 */
using ObteRo.Domain.Seismic;

namespace ObteRo.Domain.Support;

/// <summary>
/// 横架材に作用する地震荷重。
/// 鉛直震度Kvと静荷重Wsとの積によって横架材部分の地震荷重を計算する。Kvが0.5未満の場合は0とする。
/// Po = Kv * Ws
/// </summary>
public sealed record HorizontalMemberSeismicLoadValueObject
{
    private const double SeismicLoadDisabledThresholdKv = 0.5;

    public double Value { get; }

    public HorizontalMemberSeismicLoadValueObject(
        VerticalSeismicCoefficientValueObject verticalSeismicCoefficient,
        StaticLoadValueObject staticLoad)
    {
        ArgumentNullException.ThrowIfNull(verticalSeismicCoefficient);
        ArgumentNullException.ThrowIfNull(staticLoad);

        // The threshold is exclusive: Kv 0.5 with a static load of 4 gives 2.0, while Kv 0.49
        // gives 0 whatever the load.
        var value = verticalSeismicCoefficient.Value < SeismicLoadDisabledThresholdKv
            ? 0.0
            : verticalSeismicCoefficient.Value * staticLoad.Value;

        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(nameof(Value), "地震荷重は有限の値である必要があります。");
        }

        // Zero is allowed here, unlike the static load and the moment, because the below-threshold
        // case produces it.
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Value), "地震荷重は0以上である必要があります。");
        }

        Value = value;
    }
}
