/*
 * Holds one placement range on the distance axis that the preparation result shares and computes
 * where supports go inside it. A range shorter than 1 m gets a single midpoint. A longer range
 * gets a support 0.25 m inside each end, and AddInteriorOffsets adds interior supports spaced by
 * the interval, walking outward in both directions from around the midpoint. The offsets come back
 * unsorted, and the preparation result sorts and merges them.
 */
namespace ObteRo.Domain.Support;

/// <summary>
/// 支持装置配置区間。
/// </summary>
public sealed record SupportPlacementSegmentValueObject
{
    // --- 端部配置特例の緒元 ---
    /// <summary>配置場所の数量を確保するための最低線路長。</summary>
    private const double EndPlacementMinLengthMeters = 1.0;
    /// <summary>端部配置場所を端部から内側へ移動する距離。</summary>
    private const double EndPlacementInsetMeters = 0.25;
    /// <summary>配置対象起点位置に対する、区間起点位置までの距離。</summary>
    public double StartOffset { get; }
    /// <summary>配置対象起点位置に対する、区間終了位置までの距離。</summary>
    public double EndOffset { get; }
    /// <summary>
    /// The constructor already rejects end before start, so the clamp to zero only guards the
    /// derived value.
    /// </summary>
    public double Length => Math.Max(0.0, EndOffset - StartOffset);

    /// <summary>
    /// Both offsets must be finite, and an equal start and end is allowed, which gives a
    /// zero-length range.
    /// </summary>
    public SupportPlacementSegmentValueObject(double startOffset, double endOffset)
    {
        if (double.IsNaN(startOffset) || double.IsInfinity(startOffset))
        {
            throw new ArgumentOutOfRangeException(nameof(startOffset), "区間開始オフセットは有限値である必要があります。");
        }

        if (double.IsNaN(endOffset) || double.IsInfinity(endOffset))
        {
            throw new ArgumentOutOfRangeException(nameof(endOffset), "区間終了オフセットは有限値である必要があります。");
        }

        if (endOffset < startOffset)
        {
            throw new ArgumentOutOfRangeException(nameof(endOffset), "区間終了オフセットは区間開始オフセット以上である必要があります。");
        }

        StartOffset = startOffset;
        EndOffset = endOffset;
    }

    /// <summary>
    /// 配置区間から支持装置配置座標集合を算出する。
    /// </summary>
    /// <param name="placementInterval">配置間隔</param>
    /// <returns>支持装置配置位置リスト</returns>
    public IReadOnlyList<double> CalculatePlacementOffsets(double placementInterval)
    {
        var offsets = new List<double>();
        var length = Length;
        // A zero-length range yields no supports.
        if (length <= 1e-6)
        {
            return offsets;
        }

        var midPos = (StartOffset + EndOffset) / 2.0;

        // For example, a range of 0.6 m gets only its midpoint.
        if (length < EndPlacementMinLengthMeters - 1e-6)
        {
            offsets.Add(midPos);
            return offsets;
        }

        // Both end supports sit 0.25 m inside the range ends, so on range 0 to 10 they are at 0.25
        // and 9.75.
        var startPlacementPos = StartOffset + EndPlacementInsetMeters;
        var endPlacementPos = EndOffset - EndPlacementInsetMeters;

        offsets.Add(startPlacementPos);
        offsets.Add(endPlacementPos);

        // This leaves the span between the two end supports.
        var remainingLength = length - 2 * EndPlacementInsetMeters;
        if (remainingLength <= 1e-6)
        {
            return offsets;
        }

        var halfLength = remainingLength / 2.0;
        // innerCount is how many full intervals fit between the midpoint and one end support; for
        // range 0 to 10 at interval 2, half of 9.5 is 4.75, giving 2.
        var innerCount = (int)Math.Floor(halfLength / placementInterval);

        // When not even one interval fits on each side, the midpoint alone fills the gap between
        // the end supports.
        if (innerCount == 0)
        {
            offsets.Add(midPos);
            return offsets;
        }

        // The leftover in that example is 4.75 - 4 = 0.75.
        var innerSpace = halfLength - (innerCount * placementInterval);
        var tol = 1e-6;

        // A leftover under half an interval shifts the interior grid by half an interval around
        // the midpoint: 0.75 < 1 starts at 6 and 4, giving 0.25, 9.75, 6, 8, 4, 2.
        if (innerSpace > tol && innerSpace < (placementInterval / 2.0) - tol)
        {
            var offsetValue = placementInterval / 2.0;
            var downstreamStartPos = midPos + offsetValue;
            var upstreamStartPos = midPos - offsetValue;
            AddInteriorOffsets(startPlacementPos, endPlacementPos, downstreamStartPos, upstreamStartPos, placementInterval, offsets);
        }
        else
        {
            // Otherwise the midpoint itself is a support: range 0 to 8 at interval 2 leaves 1.75,
            // giving 0.25, 7.75, 4, 6, 2.
            offsets.Add(midPos);
            var downstreamStartPos = midPos + placementInterval;
            var upstreamStartPos = midPos - placementInterval;
            AddInteriorOffsets(startPlacementPos, endPlacementPos, downstreamStartPos, upstreamStartPos, placementInterval, offsets);
        }

        return offsets;
    }

    /// <summary>
    /// 下流→の始動配置時位置から下流端配置位置まで、終了配置位置から上流←の始動配置時位置まで内点を生成する。
    /// </summary>
    /// <param name="startPlacementPos">始動配置時位置</param>
    /// <param name="endPlacementPos">終了配置位置</param>
    /// <param name="downstreamStart">下流→の始動配置時位置</param>
    /// <param name="upstreamStart">上流←の始動配置時位置</param>
    /// <param name="placementInterval">配置間隔</param>
    /// <param name="offsets">配置支持装置配置座標リスト</param>
    private static void AddInteriorOffsets(
        double startPlacementPos, double endPlacementPos,
        double downstreamStart, double upstreamStart,
        double placementInterval, List<double> offsets)
    {
        var halfInterval = placementInterval / 2.0;
        // Each walk stops once a point would come within half an interval of the nearer end
        // support, so no interior support crowds an end one.
        const double epsilon = 1e-6;

        // 下流のpos座標生成       
        for (var pos = downstreamStart; pos <= endPlacementPos - halfInterval + epsilon; pos += placementInterval)
        {
            offsets.Add(pos);
        }

        // 上流のpos座標生成
        for (var pos = upstreamStart; pos >= startPlacementPos + halfInterval - epsilon; pos -= placementInterval)
        {
            // The upstream walk adds points in descending order, after the ascending downstream
            // ones.
            offsets.Add(pos);
        }
    }
}
