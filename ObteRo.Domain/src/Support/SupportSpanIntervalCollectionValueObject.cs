/*
 * Cuts the range from startOffset to endOffset into consecutive intervals whose boundaries are the
 * support positions inside it. BuildFromSupports drops positions outside the range and sorts the
 * rest. It then emits a leading piece, the gaps between adjacent supports, and a trailing piece.
 * For example, range 0 to 10 with positions [7, 3] gives [0,3], [3,7] and [7,10]. The constructor
 * snapshots the list it is given, so later changes to the caller's list do not show through
 * Intervals.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace ObteRo.Domain.Support;

public sealed record class SupportSpanIntervalCollectionValueObject
{
    private readonly ImmutableArray<SupportSpanIntervalValueObject> _intervals;

    public IReadOnlyList<SupportSpanIntervalValueObject> Intervals => _intervals;

    public SupportSpanIntervalCollectionValueObject(
        IReadOnlyList<SupportSpanIntervalValueObject> intervals)
    {
        ArgumentNullException.ThrowIfNull(intervals);

        // ToArray makes a private copy, and AsImmutableArray wraps that array without copying it
        // again.
        _intervals = ImmutableCollectionsMarshal.AsImmutableArray(
            intervals.ToArray());
    }

    public static SupportSpanIntervalCollectionValueObject BuildFromSupports(
        IReadOnlyList<double> positions,
        double startOffset,
        double endOffset)
    {
        ArgumentNullException.ThrowIfNull(positions);

        var intervals = new List<SupportSpanIntervalValueObject>();

        // An empty or reversed range yields an empty collection rather than an error.
        if (endOffset <= startOffset)
        {
            return new SupportSpanIntervalCollectionValueObject(intervals);
        }

        var validPositions = new List<double>(positions.Count);

        for (var i = 0; i < positions.Count; i++)
        {
            var position = positions[i];

            // Positions equal to either offset are kept.
            if (position < startOffset || position > endOffset)
            {
                continue;
            }

            validPositions.Add(position);
        }

        if (validPositions.Count == 0)
        {
            // When no support lies in the range, the whole range becomes one interval. For
            // example, range 0 to 10 with positions [12] gives [0,10].
            intervals.Add(new SupportSpanIntervalValueObject(startOffset, endOffset));
            return new SupportSpanIntervalCollectionValueObject(intervals);
        }

        validPositions.Sort();

        var firstPosition = validPositions[0];

        // A support exactly at startOffset adds no zero-length leading interval.
        if (firstPosition > startOffset)
        {
            intervals.Add(new SupportSpanIntervalValueObject(startOffset, firstPosition));
        }

        for (var i = 0; i < validPositions.Count - 1; i++)
        {
            var start = validPositions[i];
            var end = validPositions[i + 1];

            // Duplicate positions are skipped, so [2, 2, 5] yields a single [2,5] and no
            // zero-length [2,2].
            if (!(end > start))
            {
                continue;
            }

            intervals.Add(new SupportSpanIntervalValueObject(start, end));
        }

        var lastPosition = validPositions[^1];

        // A support exactly at endOffset adds no zero-length trailing interval.
        if (lastPosition < endOffset)
        {
            intervals.Add(new SupportSpanIntervalValueObject(lastPosition, endOffset));
        }

        return new SupportSpanIntervalCollectionValueObject(intervals);
    }
}
