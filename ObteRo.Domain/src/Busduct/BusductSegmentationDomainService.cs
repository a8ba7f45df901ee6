/*
 * Splits the straight run between two positions into consecutive busduct segments.
 * CalculateSegments returns no segments for a near-zero run and one unsplit segment when splitting
 * is off. Otherwise it gets lengths from CalculateSegmentLengths and walks from startPoint along
 * the run's direction to place each boundary. Every segment after the first is flagged as a joint.
 */
namespace ObteRo.Domain.Busduct;

using ObteRo.Domain.Instance;

public static class BusductSegmentationDomainService
{
    public static IReadOnlyList<BusductSegmentValueObject> CalculateSegments(
        PositionValueObject startPoint,
        PositionValueObject endPoint,
        double? maxLengthFt = null,
        bool splitEnabled = true,
        BusductHdLengthRuleValueObject? lengthRule = null)
    {
        ArgumentNullException.ThrowIfNull(startPoint);
        ArgumentNullException.ThrowIfNull(endPoint);

        var segments = new List<BusductSegmentValueObject>();
        var totalLength = startPoint.DistanceTo(endPoint);
        if (totalLength <= 0.000001)
        {
            return segments;
        }

        if (!splitEnabled)
        {
            segments.Add(new BusductSegmentValueObject(startPoint, endPoint, false));
            return segments;
        }

        // The rule's maximum wins over maxLengthFt; with neither given, splitting throws.
        var effectiveMaxLengthFt = lengthRule?.MaxLengthFt
            ?? maxLengthFt
            ?? throw new InvalidOperationException("バスダクト分割には最大長さの指定が必要です。");
        var direction = startPoint.DirectionTo(endPoint);
        var segmentLengths = CalculateSegmentLengths(totalLength, effectiveMaxLengthFt, lengthRule);
        var cursor = startPoint;

        for (var i = 0; i < segmentLengths.Count; i++)
        {
            var currentLength = segmentLengths[i];
            // The last segment ends exactly at endPoint rather than a computed point, so rounding
            // drift over many steps cannot shift the end.
            var nextPoint = i == segmentLengths.Count - 1
                ? endPoint
                : cursor.MoveInDirection(direction, currentLength);
            var isJoint = i > 0;

            segments.Add(new BusductSegmentValueObject(cursor, nextPoint, isJoint));
            cursor = nextPoint;
        }

        return segments;
    }

    private static List<double> CalculateSegmentLengths(
        double totalLength,
        double effectiveMaxLengthFt,
        BusductHdLengthRuleValueObject? lengthRule)
    {
        var segmentLengths = new List<double>();
        var rest = totalLength;
        // Greedy cut into full-length pieces plus a remainder, e.g. a total of 25 with a max of 10
        // gives 10, 10, 5.
        while (rest > 0.000001)
        {
            var currentLength = Math.Min(rest, effectiveMaxLengthFt);
            segmentLengths.Add(currentLength);
            rest -= currentLength;
        }

        if (lengthRule is null || segmentLengths.Count < 2)
        {
            return segmentLengths;
        }

        var lastIndex = segmentLengths.Count - 1;
        // A short last piece borrows from the nearest earlier full-length piece, which is cut to
        // FixedLengthFt. For example, max 10, fixed 8, min 3 turns 10, 10, 1 into 10, 8, 3. If no
        // piece qualifies, the lengths are returned unchanged.
        if (segmentLengths[lastIndex] + 0.000001 >= lengthRule.MinLengthFt)
        {
            return segmentLengths;
        }

        for (var i = lastIndex - 1; i >= 0; i--)
        {
            if (Math.Abs(segmentLengths[i] - lengthRule.MaxLengthFt) > 0.000001)
            {
                continue;
            }

            var transferLength = segmentLengths[i] - lengthRule.FixedLengthFt;
            if (transferLength <= 0.000001)
            {
                continue;
            }

            segmentLengths[i] = lengthRule.FixedLengthFt;
            segmentLengths[lastIndex] += transferLength;
            break;
        }

        return segmentLengths;
    }
}
