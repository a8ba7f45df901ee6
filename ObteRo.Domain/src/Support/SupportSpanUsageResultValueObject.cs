/*
 * Stores the result of a support span calculation: an upstream side result, a downstream side
 * result and a total, rejecting totals that are NaN, infinite or negative. The total is stored as
 * given and is not computed from the two sides. CreateOutOfScope gives the zero result for
 * components that fall outside the count.
 */
namespace ObteRo.Domain.Support;

/// <summary>
/// 支持間隔計算結果の値オブジェクトです。
/// </summary>
public sealed record SupportSpanUsageResultValueObject
{
    /// <summary>
    /// 支持間隔計算結果を生成します。
    /// </summary>
    /// <param name="upstream">上流側の支持間隔計算結果です。</param>
    /// <param name="downstream">下流側の支持間隔計算結果です。</param>
    /// <param name="total">支持間隔合計です。</param>
    public SupportSpanUsageResultValueObject(
        SupportSpanSideResultValueObject upstream,
        SupportSpanSideResultValueObject downstream,
        double total)
    {
        ArgumentNullException.ThrowIfNull(upstream);
        ArgumentNullException.ThrowIfNull(downstream);

        // Zero is a valid total; the out-of-scope result depends on it.
        if (double.IsNaN(total) || double.IsInfinity(total) || total < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(total), "支持間隔は0以上の有限値である必要があります。");
        }

        Upstream = upstream;
        Downstream = downstream;
        Total = total;
    }

    public SupportSpanSideResultValueObject Upstream { get; }
    public SupportSpanSideResultValueObject Downstream { get; }
    public double Total { get; }

    /// <summary>
    /// 集計の対象外になった場合の結果を返します。
    /// </summary>
    /// <returns>支持間隔が 0mm の計算結果です。</returns>
    public static SupportSpanUsageResultValueObject CreateOutOfScope()
    {
        // Both sides get zero values and hasNeighbor false, so neither side reports a neighbouring
        // support.
        var upstream = new SupportSpanSideResultValueObject(0, 0, hasNeighbor: false);
        var downstream = new SupportSpanSideResultValueObject(0, 0, hasNeighbor: false);

        // 支持材を持たない場合も結果値オブジェクトを作成し、呼び出し側で 0mm として扱える形にします
        return new SupportSpanUsageResultValueObject(upstream, downstream, 0);
    }
}
