/*
 * Describes one calculation stretch of a busduct route from a start position to an end position,
 * with a flag for whether PJ is required. Both ends must be non-null, and GetLength derives the
 * stretch length from them.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Busduct;

/// <summary>
/// バスダクト配線ルール算定の計算区間値オブジェクト。
/// </summary>
public sealed record BusductSegmentValueObject
{
    public PositionValueObject Start { get; }

    public PositionValueObject End { get; }

    public bool RequiresPJ { get; }

    public BusductSegmentValueObject(
        PositionValueObject start,
        PositionValueObject end,
        bool requiresPJ)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(end);

        Start = start;
        End = end;
        RequiresPJ = requiresPJ;
    }

    /// <summary>
    /// The length is recomputed on each call from the current Start and End through DistanceTo
    /// rather than stored.
    /// </summary>
    public double GetLength()
    {
        return Start.DistanceTo(End);
    }
}
