/*
 * Holds a closed range from Start to End. The constructor rejects non-finite bounds and an end
 * before the start. Length is End minus Start, clamped at zero; for example, 3 to 7 gives 4.
 */
namespace ObteRo.Domain.Support;

public sealed record class SupportSpanIntervalValueObject
{
    public double Start { get; }

    public double End { get; }

    public double Length => Math.Max(0.0, End - Start);

    public SupportSpanIntervalValueObject(double start, double end)
    {
        if (double.IsNaN(start) || double.IsInfinity(start))
        {
            throw new ArgumentOutOfRangeException(
                nameof(start),
                "開始位置は有限値である必要があります。");
        }

        if (double.IsNaN(end) || double.IsInfinity(end))
        {
            throw new ArgumentOutOfRangeException(
                nameof(end),
                "終了位置は有限値である必要があります。");
        }

        // Equal bounds are allowed, so zero-length intervals can exist.
        if (end < start)
        {
            throw new ArgumentOutOfRangeException(
                nameof(end),
                "終了位置は開始位置以上である必要があります。");
        }

        Start = start;
        End = end;
    }
}
