/*
 * Maps each in-scope component to a color by laying the strength-scope components end to end on
 * one axis, placing in-scope hanger and seismic supports on it, and judging the gaps between
 * supports against allowable spans. Evaluate converts each support result to an axis position and
 * runs one interval pass over seismic positions, or a single whole-range decision when there are
 * none. It then runs a second pass over all support positions and merges both passes per component
 * into one shared decisions array. Zero-length components, which no interval can overlap, then
 * borrow decisions from their nearest positive-length neighbours. With no components the result is
 * empty; with no total length or no usable support, every color-scope component is red.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.SystemComponent;

namespace ObteRo.Domain.Support;

public sealed class SupportSpanColoringDomainService
{
    /// <summary>
    /// Fallback color given to every color-scope component when no support span can be evaluated.
    /// </summary>
    private static readonly RgbColorValueObject RedColor = new(255, 0, 0);

    public IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> Evaluate(
        SupportSpanColoringConditionValueObject condition,
        IReadOnlyList<SupportSpanCalculationResultValueObject> supportSpanResults)
    {
        ArgumentNullException.ThrowIfNull(condition);
        ArgumentNullException.ThrowIfNull(supportSpanResults);

        // The sets give constant-time membership checks, and duplicate ids in the condition
        // collapse here.
        var supportSpanScope = new HashSet<ElementIdValueObject>(condition.SupportSpanScopeComponentIds);
        var strengthScope = new HashSet<ElementIdValueObject>(condition.StrengthScopeComponentIds);
        var colorScope = new HashSet<ElementIdValueObject>(condition.ColorScopeComponentIds);

        // Only strength-scope components form the axis; an empty result yields an empty map rather
        // than red entries.
        var components = condition.System.FilterComponentsByScope(strengthScope);
        if (components.Count == 0)
        {
            return new Dictionary<ElementIdValueObject, RgbColorValueObject>();
        }

        var metrics = new SupportSpanComponentMetricsValueObject(components, supportSpanScope);
        if (metrics.TotalSupportSpanLength <= 0)
        {
            return BuildNoSupportColors(metrics.ComponentElementIds, colorScope);
        }

        // These are the bounds of the evaluated range on the axis, and every interval pass is
        // limited to them.
        var (startOffset, endOffset) = metrics.ResolveSupportSpanOffsets(supportSpanScope);
        var supportPositionX = new List<double>();
        var seismicPositionX = new List<double>();
        // If an id appears twice, the later index wins in the map.
        var componentIndexMap = BuildComponentIndexMap(metrics.ComponentElementIds);

        foreach (var result in supportSpanResults)
        {
            if (!result.SupportSpanForAllowableComparison.IsInScope)
            {
                continue;
            }

            if (!TryResolveSupportPosition(
                    result,
                    componentIndexMap,
                    metrics.SupportSpanLengths,
                    metrics.SupportSpanPrefix,
                    out var position))
            {
                continue;
            }

            // Hangers count only toward the all-support pass, while seismic supports feed both
            // lists; any other support type is dropped.
            if (result.SupportType == SupportSpanSupportTypeEnum.Hanger)
            {
                supportPositionX.Add(position);
            }
            else if (result.SupportType == SupportSpanSupportTypeEnum.Seismic)
            {
                supportPositionX.Add(position);
                seismicPositionX.Add(position);
            }
        }

        // Out-of-scope, unattached or other-type results can leave both lists empty, which is
        // handled the same way as having no support length.
        if (supportPositionX.Count == 0)
        {
            return BuildNoSupportColors(metrics.ComponentElementIds, colorScope);
        }

        // Sorted so the interval collection receives positions in axis order.
        supportPositionX.Sort();
        seismicPositionX.Sort();

        // One slot per component, index-aligned with ComponentElementIds; null means no interval
        // has touched that component yet.
        var decisions = new SystemComponentSpanDecisionValueObject[components.Count];

        if (seismicPositionX.Count == 0)
        {
            // With no seismic support, the whole range gets one decision built from span 0 and no
            // allowable, before the all-support pass merges in.
            var wholeLineDecision = SystemComponentSpanDecisionValueObject.BuildFromSpanAndAllowable(0, null);
            ApplyIntervalToComponents(
                startOffset,
                endOffset,
                wholeLineDecision,
                metrics.SupportSpanLengths,
                metrics.SupportSpanPrefix,
                decisions);
        }
        else
        {
            ApplyIntervalsFromSupports(
                seismicPositionX,
                startOffset,
                endOffset,
                condition.AllowableLsx,
                metrics.SupportSpanLengths,
                metrics.SupportSpanPrefix,
                decisions);
        }

        // Runs after the seismic or whole-range pass; ApplyIntervalToComponents merges through
        // Max, so each component holds the combination of both passes.
        ApplyIntervalsFromSupports(
            supportPositionX,
            startOffset,
            endOffset,
            condition.AllowableLsy,
            metrics.SupportSpanLengths,
            metrics.SupportSpanPrefix,
            decisions);

        var colors = new Dictionary<ElementIdValueObject, RgbColorValueObject>();
        for (var index = 0; index < metrics.ComponentElementIds.Length; index++)
        {
            if (!colorScope.Contains(metrics.ComponentElementIds[index]))
            {
                continue;
            }

            // Zero-length components are left to ApplyZeroLengthColors, since no interval can
            // overlap them.
            if (metrics.SupportSpanLengths[index] <= 0)
            {
                continue;
            }

            // A positive-length component outside every interval keeps a null decision and gets no
            // color entry.
            if (decisions[index] is not null)
            {
                colors[metrics.ComponentElementIds[index]] = decisions[index].Color;
            }
        }

        ApplyZeroLengthColors(
            metrics.ComponentElementIds,
            metrics.SupportSpanLengths,
            colorScope,
            decisions,
            colors);

        return colors;
    }

    /// <summary>
    /// Colors every color-scope id red, including zero-length ones, without looking at any
    /// decision.
    /// </summary>
    private static IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> BuildNoSupportColors(
        IReadOnlyList<ElementIdValueObject> componentIds,
        ISet<ElementIdValueObject> colorScope)
    {
        var colors = new Dictionary<ElementIdValueObject, RgbColorValueObject>();
        for (var index = 0; index < componentIds.Count; index++)
        {
            if (!colorScope.Contains(componentIds[index]))
            {
                continue;
            }

            colors[componentIds[index]] = RedColor;
        }

        return colors;
    }

    private static Dictionary<ElementIdValueObject, int> BuildComponentIndexMap(
        IReadOnlyList<ElementIdValueObject> componentIds)
    {
        var map = new Dictionary<ElementIdValueObject, int>();
        for (var index = 0; index < componentIds.Count; index++)
        {
            map[componentIds[index]] = index;
        }

        return map;
    }

    /// <summary>
    /// Converts a support result to an axis position: the component's start plus its length times
    /// the attachment ratio. For prefix 3.0, length 2.0 and ratio 0.25 the position is 3.5, and a
    /// ratio of 1.4 is clamped to 1, giving 5.0. Returns false when the attached component is not a
    /// strength-scope component or its index falls outside either list.
    /// </summary>
    private static bool TryResolveSupportPosition(
        SupportSpanCalculationResultValueObject result,
        IReadOnlyDictionary<ElementIdValueObject, int> componentIndexMap,
        IReadOnlyList<double> supportSpanLengths,
        IReadOnlyList<double> supportSpanPrefix,
        out double position)
    {
        position = 0;
        if (!componentIndexMap.TryGetValue(result.AttachedComponentElementId, out var componentIndex))
        {
            return false;
        }

        if (componentIndex < 0 || componentIndex >= supportSpanLengths.Count || componentIndex >= supportSpanPrefix.Count)
        {
            return false;
        }

        var ratio = Math.Clamp(result.AttachmentPositionRatio, 0, 1);
        position = supportSpanPrefix[componentIndex] + (supportSpanLengths[componentIndex] * ratio);
        return true;
    }

    /// <summary>
    /// Builds the intervals between positions, bounded by the start and end offsets, through the
    /// interval collection. Each interval's length is judged against the given allowable span,
    /// which may be null.
    /// </summary>
    private static void ApplyIntervalsFromSupports(
        IReadOnlyList<double> positions,
        double startOffset,
        double endOffset,
        double? allowableSpan,
        IReadOnlyList<double> supportSpanLengths,
        IReadOnlyList<double> supportSpanPrefix,
        SystemComponentSpanDecisionValueObject[] decisions)
    {
        var collection = SupportSpanIntervalCollectionValueObject.BuildFromSupports(positions, startOffset, endOffset);
        foreach (var interval in collection.Intervals)
        {
            var decision = SystemComponentSpanDecisionValueObject.BuildFromSpanAndAllowable(interval.Length, allowableSpan);
            ApplyIntervalToComponents(
                interval.Start,
                interval.End,
                decision,
                supportSpanLengths,
                supportSpanPrefix,
                decisions);
        }
    }

    /// <summary>
    /// The overlap test is strict on both ends, so an interval from 2 to 4 does not touch a
    /// component spanning 4 to 6. Empty or reversed intervals are ignored.
    /// </summary>
    private static void ApplyIntervalToComponents(
        double start,
        double end,
        SystemComponentSpanDecisionValueObject decision,
        IReadOnlyList<double> supportSpanLengths,
        IReadOnlyList<double> supportSpanPrefix,
        SystemComponentSpanDecisionValueObject[] decisions)
    {
        if (end <= start)
        {
            return;
        }

        for (var index = 0; index < supportSpanLengths.Count; index++)
        {
            var length = supportSpanLengths[index];
            if (length <= 0)
            {
                continue;
            }

            var componentStart = supportSpanPrefix[index];
            var componentEnd = componentStart + length;
            if (end <= componentStart || start >= componentEnd)
            {
                continue;
            }

            // The first decision is stored as it is, and later ones are combined with it through
            // Max.
            decisions[index] = decisions[index] is null
                ? decision
                : decisions[index].Max(decision);
        }
    }

    /// <summary>
    /// A zero-length color-scope component takes the decision of the nearest decided
    /// positive-length neighbour on each side. With lengths [2, 0, 3] and decisions [A, null, B],
    /// the middle component gets A.Max(B); with only A found it gets A; with neither it gets no
    /// entry. This must run after the main color loop, since it reads the completed decisions
    /// array.
    /// </summary>
    private static void ApplyZeroLengthColors(
        IReadOnlyList<ElementIdValueObject> componentIds,
        IReadOnlyList<double> supportSpanLengths,
        ISet<ElementIdValueObject> colorScope,
        SystemComponentSpanDecisionValueObject[] decisions,
        IDictionary<ElementIdValueObject, RgbColorValueObject> colors)
    {
        for (var index = 0; index < componentIds.Count; index++)
        {
            if (!colorScope.Contains(componentIds[index]))
            {
                continue;
            }

            if (supportSpanLengths[index] > 0)
            {
                continue;
            }

            var previous = FindNearestDecision(index, -1, supportSpanLengths, decisions);
            var next = FindNearestDecision(index, 1, supportSpanLengths, decisions);
            SystemComponentSpanDecisionValueObject? chosen = null;
            if (previous is not null && next is not null)
            {
                chosen = previous.Max(next);
            }
            else if (previous is not null)
            {
                chosen = previous;
            }
            else if (next is not null)
            {
                chosen = next;
            }

            if (chosen is not null)
            {
                colors[componentIds[index]] = chosen.Color;
            }
        }
    }

    private static SystemComponentSpanDecisionValueObject? FindNearestDecision(
        int startIndex,
        int direction,
        IReadOnlyList<double> supportSpanLengths,
        SystemComponentSpanDecisionValueObject[] decisions)
    {
        // Steps outward in the given direction, passing over zero-length components and
        // positive-length ones without a decision, until the index leaves the list.
        for (var index = startIndex + direction; index >= 0 && index < supportSpanLengths.Count; index += direction)
        {
            if (supportSpanLengths[index] <= 0)
            {
                continue;
            }

            if (decisions[index] is not null)
            {
                return decisions[index];
            }
        }

        return null;
    }
}
