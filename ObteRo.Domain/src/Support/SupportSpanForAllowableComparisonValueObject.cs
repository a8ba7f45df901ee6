/*
 * Works out how much length one support covers on each side of its position within a span of a
 * given total length. CreateFromNeighbors checks its inputs in BuildUsageFromNeighbors, builds an
 * upstream and a downstream side result, and adds their shares into a usage result that it wraps
 * as in scope. CreateOutOfScope instead wraps SupportSpanUsageResultValueObject.CreateOutOfScope()
 * with IsInScope false. Upstream, Downstream and Total are read straight from Usage, so they
 * cannot disagree with it.
 */
namespace ObteRo.Domain.Support;

public sealed record class SupportSpanForAllowableComparisonValueObject
{
    public SupportSpanUsageResultValueObject Usage { get; }

    public bool IsInScope { get; }

    public SupportSpanSideResultValueObject Upstream => Usage.Upstream;

    public SupportSpanSideResultValueObject Downstream => Usage.Downstream;

    public double Total => Usage.Total;

    public SupportSpanForAllowableComparisonValueObject(
        SupportSpanUsageResultValueObject usage,
        bool isInScope)
    {
        // Usage must not be null because Upstream, Downstream and Total all dereference it.
        ArgumentNullException.ThrowIfNull(usage);

        Usage = usage;
        IsInScope = isInScope;
    }

    public static SupportSpanForAllowableComparisonValueObject CreateFromNeighbors(
        double position,
        double? upstreamNeighbor,
        double? downstreamNeighbor,
        double totalLength)
    {
        var usage = BuildUsageFromNeighbors(
            position,
            upstreamNeighbor,
            downstreamNeighbor,
            totalLength);

        return new SupportSpanForAllowableComparisonValueObject(
            usage,
            isInScope: true);
    }

    public static SupportSpanForAllowableComparisonValueObject CreateOutOfScope()
    {
        return new SupportSpanForAllowableComparisonValueObject(
            SupportSpanUsageResultValueObject.CreateOutOfScope(),
            isInScope: false);
    }

    private static SupportSpanUsageResultValueObject BuildUsageFromNeighbors(
        double position,
        double? upstreamNeighbor,
        double? downstreamNeighbor,
        double totalLength)
    {
        // A length of zero is accepted, and the position check below then allows only position 0.
        if (double.IsNaN(totalLength) ||
            double.IsInfinity(totalLength) ||
            totalLength < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(totalLength),
                "対象区間の長さが不正です。0以上の実数である必要があります。");
        }

        // Both ends are inclusive, so a support may sit exactly at 0 or at totalLength.
        if (double.IsNaN(position) ||
            double.IsInfinity(position) ||
            position < 0 ||
            position > totalLength)
        {
            throw new ArgumentOutOfRangeException(
                nameof(position),
                "支持材の位置が不正です。");
        }

        var hasUpstreamNeighbor = upstreamNeighbor is not null;
        // When there is no neighbor this default of 0 is never used, because the branches below
        // test hasUpstreamNeighbor first.
        var upstreamNeighborValue = upstreamNeighbor.GetValueOrDefault();

        // The neighbor values are not range-checked here. An upstream neighbor beyond the position
        // gives a negative distance, which the side result constructor rejects with
        // ArgumentOutOfRangeException.
        var upstreamRawDistance = hasUpstreamNeighbor
            ? position - upstreamNeighborValue
            : position;

        // With a neighbor, the support is credited with half the gap. Without one, it is credited
        // with the full distance back to 0. For example, at position 3 an upstream neighbor at 1
        // gives raw 2 and contribution 1, while no neighbor gives raw 3 and contribution 3.
        var upstreamContribution = hasUpstreamNeighbor
            ? upstreamRawDistance / 2.0
            : upstreamRawDistance;

        var hasDownstreamNeighbor = downstreamNeighbor is not null;
        var downstreamNeighborValue = downstreamNeighbor.GetValueOrDefault();

        var downstreamRawDistance = hasDownstreamNeighbor
            ? downstreamNeighborValue - position
            : totalLength - position;

        // The downstream side mirrors the upstream side against totalLength. For example, at
        // position 3 with length 10, a downstream neighbor at 7 gives raw 4 and contribution 2,
        // while no neighbor gives raw 7 and contribution 7.
        var downstreamContribution = hasDownstreamNeighbor
            ? downstreamRawDistance / 2.0
            : downstreamRawDistance;

        var upstream = new SupportSpanSideResultValueObject(
            rawDistance: upstreamRawDistance,
            contribution: upstreamContribution,
            hasNeighbor: hasUpstreamNeighbor);

        var downstream = new SupportSpanSideResultValueObject(
            rawDistance: downstreamRawDistance,
            contribution: downstreamContribution,
            hasNeighbor: hasDownstreamNeighbor);

        // The total is built from the halved contributions, not the raw distances. In the neighbor
        // examples above, 1 + 2 gives a total of 3.
        var total = upstreamContribution + downstreamContribution;

        return new SupportSpanUsageResultValueObject(
            upstream: upstream,
            downstream: downstream,
            total: total);
    }
}
