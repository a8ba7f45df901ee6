/*
 * Computes the vertical member bending moment as the seismic load split evenly across the members,
 * multiplied by the member length in centimetres. For example, a load of 2.0 with 2 members and a
 * length of 0.5 gives (2.0 / 2) × 50 = 50.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public sealed record VerticalMemberBendingMomentValueObject
{
    /// <summary>
    /// 1メートルあたりのセンチメートル数
    /// </summary>
    private const double CentimetersPerMeter = 100;

    /// <summary>
    /// Mz[N*cm]
    /// </summary>
    public double Value { get; }

    /// <summary>
    /// 縦部材の曲げモーメントを計算し生成する
    /// </summary>
    /// <param name="seismicLoad">
    /// 地震荷重
    /// </param>
    /// <param name="verticalMemberCount">
    /// 採用する縦部材の本数
    /// </param>
    /// <param name="verticalSteelLength">
    /// 縦鋼材長さ
    /// </param>
    public VerticalMemberBendingMomentValueObject(
        VerticalMemberSeismicLoadValueObject seismicLoad,
        int verticalMemberCount,
        LengthValueObject verticalSteelLength)
    {
        ArgumentNullException.ThrowIfNull(seismicLoad);
        ArgumentNullException.ThrowIfNull(verticalSteelLength);

        // Zero is rejected here, before it can be used as the divisor below.
        if (verticalMemberCount <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(verticalMemberCount),
                "縦鋼材本数は1以上である必要があります。");
        }

        // The length value is scaled by 100, which treats LengthValueObject.Value as metres.
        var verticalSteelLengthInCentimeters = verticalSteelLength.Value * CentimetersPerMeter;
        var calculatedBendingMoment =
            (seismicLoad.Value / verticalMemberCount)
            * verticalSteelLengthInCentimeters;

        // Double arithmetic does not throw, so NaN or infinite inputs would pass through silently
        // without this check.
        if (double.IsNaN(calculatedBendingMoment)
            || double.IsInfinity(calculatedBendingMoment))
        {
            throw new ArgumentOutOfRangeException(
                nameof(Value),
                "曲げモーメントは有限の値である必要があります。");
        }

        // A zero moment is allowed; a negative one arises only from a negative load or a negative
        // length.
        if (calculatedBendingMoment < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(Value),
                "曲げモーメントは0以上である必要があります。");
        }

        Value = calculatedBendingMoment;
    }
}
