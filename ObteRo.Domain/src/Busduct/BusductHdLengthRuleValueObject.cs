/*
 * Holds three positive lengths in millimetres, ordered so that min ≤ fixed ≤ max, and gives each
 * one in feet by dividing by 304.8. The constructor checks that each value is positive before it
 * checks the order, so a zero or negative input is reported against its own parameter rather than
 * as an ordering error.
 */
namespace ObteRo.Domain.Busduct;

/// <summary>
/// バスダクトの長さ分類ルール。
/// 最小長さ・固定長さ・最大長さを保持する。
/// </summary>
public sealed record BusductHdLengthRuleValueObject
{
    private const double MillimeterPerFoot = 304.8;

    public double MinLengthMm { get; }
    public double FixedLengthMm { get; }
    public double MaxLengthMm { get; }

    /// <summary>
    /// The feet values are recomputed on every read, for example 3048 mm gives 10 ft; record
    /// equality compares only the three stored millimetre values.
    /// </summary>
    public double MinLengthFt => MinLengthMm / MillimeterPerFoot;
    public double FixedLengthFt => FixedLengthMm / MillimeterPerFoot;
    public double MaxLengthFt => MaxLengthMm / MillimeterPerFoot;

    public BusductHdLengthRuleValueObject(double minLengthMm, double fixedLengthMm, double maxLengthMm)
    {
        if (minLengthMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minLengthMm), "最小長さは 0 より大きい必要があります。");
        }

        if (fixedLengthMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fixedLengthMm), "固定長さは 0 より大きい必要があります。");
        }

        if (maxLengthMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxLengthMm), "最大長さは 0 より大きい必要があります。");
        }

        // Only a strict greater-than throws, so equal values such as min = fixed = max are
        // accepted.
        if (minLengthMm > fixedLengthMm)
        {
            throw new ArgumentException("最小長さは固定長さ以下である必要があります。", nameof(minLengthMm));
        }

        if (fixedLengthMm > maxLengthMm)
        {
            throw new ArgumentException("固定長さは最大長さ以下である必要があります。", nameof(fixedLengthMm));
        }

        MinLengthMm = minLengthMm;
        FixedLengthMm = fixedLengthMm;
        MaxLengthMm = maxLengthMm;
    }
}
