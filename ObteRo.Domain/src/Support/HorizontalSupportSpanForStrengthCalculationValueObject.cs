/*
 * Holds the span a support carries in the long-term strength check, as an upstream side result, a
 * downstream side result and their total. CreateFromNeighbors builds it from the support's
 * position, the optional neighbor positions and the section length. CreateOutOfScope wraps the
 * usage type's out-of-scope result instead. Every public property only forwards to the wrapped
 * usage object, and StaticLoadValueObject reads its Total.
 */
namespace ObteRo.Domain.Support;

/// <summary>
/// 横架材の強度検定に用いる支持間隔（長期検定）。
/// ビューポートの対象区間内で自身を含む算定幅を左右それぞれ両隣までの距離を折半して求める。ビューポート境界は両隣が無い場合の境界として扱う。
/// 支持材の位置、両隣支持材を含む算定位置の両隣支持材の位置、ビューポートの対象区間上の始点・終点の位置が必要。
/// </summary>
public sealed record HorizontalSupportSpanForStrengthCalculationValueObject
{
    private readonly SupportSpanUsageResultValueObject usage;

    public SupportSpanUsageResultValueObject Usage => usage;

    public SupportSpanSideResultValueObject Upstream => Usage.Upstream;

    public SupportSpanSideResultValueObject Downstream => Usage.Downstream;

    public double Total => Usage.Total;

    public HorizontalSupportSpanForStrengthCalculationValueObject(SupportSpanUsageResultValueObject usage)
    {
        ArgumentNullException.ThrowIfNull(usage);
        this.usage = usage;
    }

    public static HorizontalSupportSpanForStrengthCalculationValueObject CreateFromNeighbors(
        double position,
        double? upstreamNeighbor,
        double? downstreamNeighbor,
        double totalLength)
    {
        return new HorizontalSupportSpanForStrengthCalculationValueObject(
            BuildUsageFromNeighbors(position, upstreamNeighbor, downstreamNeighbor, totalLength));
    }

    public static HorizontalSupportSpanForStrengthCalculationValueObject CreateOutOfScope()
    {
        return new HorizontalSupportSpanForStrengthCalculationValueObject(
            SupportSpanUsageResultValueObject.CreateOutOfScope());
    }

    private static SupportSpanUsageResultValueObject BuildUsageFromNeighbors(
        double position,
        double? upstreamNeighbor,
        double? downstreamNeighbor,
        double totalLength)
    {
        // totalLength is validated first because the position check compares against it.
        if (double.IsNaN(totalLength) || double.IsInfinity(totalLength) || totalLength < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalLength), "対象区間の長さが不正です。0以上の実数である必要があります。");
        }

        if (double.IsNaN(position) || double.IsInfinity(position) || position < 0 || position > totalLength)
        {
            throw new ArgumentOutOfRangeException(nameof(position), "支持材の位置が不正です。");
        }

        // Without an upstream neighbor the side runs to the section start at 0 and is kept whole.
        // With one, only half the gap is used. Example: at position 6, a neighbor at 2 gives a
        // full distance of 4 and a value of 2, and no neighbor gives 6 and 6.
        var hasUpstream = upstreamNeighbor.HasValue;
        var upstreamPosition = upstreamNeighbor ?? 0d;
        var upstreamFullDistance = hasUpstream ? position - upstreamPosition : position;
        var upstreamValue = hasUpstream ? upstreamFullDistance / 2.0 : upstreamFullDistance;

        var hasDownstream = downstreamNeighbor.HasValue;
        // The downstream side mirrors this against the section end. For a total length of 10 and
        // position 6, a neighbor at 9 gives a full distance of 3 and a value of 1.5, and no
        // neighbor gives 4 and 4.
        var downstreamPosition = downstreamNeighbor ?? totalLength;
        var downstreamFullDistance = hasDownstream ? downstreamPosition - position : totalLength - position;
        var downstreamValue = hasDownstream ? downstreamFullDistance / 2.0 : downstreamFullDistance;

        var upstream = new SupportSpanSideResultValueObject(upstreamFullDistance, upstreamValue, hasUpstream);
        var downstream = new SupportSpanSideResultValueObject(downstreamFullDistance, downstreamValue, hasDownstream);
        // Total adds the side values, not the full distances, so the examples give 2 + 1.5 = 3.5.
        var total = upstreamValue + downstreamValue;

        return new SupportSpanUsageResultValueObject(upstream, downstream, total);
    }
}
