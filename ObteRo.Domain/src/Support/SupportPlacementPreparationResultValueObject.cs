/*
 * Turns a prepared run of span components and placement segments into support entities for a
 * preview. The constructor snapshots its inputs into immutable collections.
 * CreateIntervalPlacementSupports lays the components end to end on one distance axis from their
 * cumulative FdLength values and asks each segment for offsets at the given interval, skipping
 * segments made up entirely of height-transition components. It then sorts and merges those
 * offsets and maps each one back onto the component that contains it by linear interpolation. The
 * prefix array built there is handed to every helper, so all of them read segment offsets and
 * component ranges on the same axis.
 */
using System.Collections.Immutable;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

/// <summary>
/// 配置区間プレビュー計算に必要な支持装置配置データ。
/// </summary>
public sealed record SupportPlacementPreparationResultValueObject
{
    private readonly ImmutableArray<SupportSpanSystemComponentValueObject> _scopedComponents;
    
    private readonly ImmutableArray<double> _boundaryOffsets;
    private readonly ImmutableArray<SupportPlacementSegmentValueObject> _segments;
    /// <summary>
    /// Component ids listed here are treated like horizontal-to-vertical transitions, but only when
    /// deciding whether a whole segment is skipped.
    /// </summary>
    private readonly ImmutableHashSet<ElementIdValueObject> _heightDiffComponentIds;
    public IReadOnlyList<SupportSpanSystemComponentValueObject> ScopedComponents => _scopedComponents;
    public IReadOnlyList<double> BoundaryOffsets => _boundaryOffsets;
    public IReadOnlyList<SupportPlacementSegmentValueObject> Segments => _segments;

    public SupportPlacementPreparationResultValueObject(
        IReadOnlyList<SupportSpanSystemComponentValueObject> scopedComponents,
        IReadOnlyList<double> boundaryOffsets,
        IReadOnlyList<SupportPlacementSegmentValueObject> segments,
        IReadOnlyCollection<ElementIdValueObject>? heightDiffComponentIds = null)
    {
        ArgumentNullException.ThrowIfNull(scopedComponents);
        ArgumentNullException.ThrowIfNull(boundaryOffsets);
        ArgumentNullException.ThrowIfNull(segments);

        // The spread into ImmutableArray makes a new array, so later edits to the caller's lists
        // do not change this result.
        _scopedComponents = [.. scopedComponents];
        _boundaryOffsets = [.. boundaryOffsets];
        _segments = [.. segments];
        // A null id collection becomes an empty set, so the lookups below never need a null check.
        _heightDiffComponentIds = heightDiffComponentIds is null
            ? []
            : [.. heightDiffComponentIds];
    }

    /// <summary>
    /// 指定区間の支持装置配置に必要な支持装置を、支持装置配置エンティティとして取得する。
    /// </summary>
    /// <param name="placementInterval">配置間隔</param>
    /// <param name="operationType">支持装置配置エンティティの操作対象種別</param>
    /// <returns>配置対象区間の配置支持装置</returns>
    public IReadOnlyList<SupportEntity> CreateIntervalPlacementSupports(
        SupportPlacementIntervalValueObject placementInterval,
        SupportOperationTargetTypeEnum operationType)
    {
        ArgumentNullException.ThrowIfNull(placementInterval);

        // With no components there is nothing to interpolate on, and with no segments there are no
        // offsets, so either case yields an empty list.
        if (_scopedComponents.Length == 0 || _segments.Length == 0)
        {
            return Array.Empty<SupportEntity>();
        }

        // The prefix array is built once here and reused for both the segment filtering and the
        // position lookup of every offset.
        var prefix = SupportPlacementPreparationResultValueObject.BuildPrefixLengths(_scopedComponents);
        var offsets = BuildPlacementOffsets(placementInterval.Value, prefix);
        if (offsets.Count == 0)
        {
            return Array.Empty<SupportEntity>();
        }

        var supports = new List<SupportEntity>();
        for (var i = 0; i < offsets.Count; i++)
        {
            // The returned supports follow the ascending order of the merged offsets, and offsets
            // that fall outside every component produce null and are dropped.
            var support = SupportPlacementPreparationResultValueObject.FindSupportAt(
                _scopedComponents, prefix, offsets[i], operationType);
            if (support is not null)
            {
                supports.Add(support);
            }
        }

        return supports;
    }

    /// <summary>
    /// 配置間隔を満たす支持装置配置座標を算出する。
    /// </summary>
    /// <param name="placementInterval">配置間隔</param>
    /// <param name="prefix">部材ごとの起点距離の配列</param>
    /// <returns>支持装置配置座標リスト</returns>
    private List<double> BuildPlacementOffsets(
        double placementInterval,
        double[] prefix)
    {
        var rawOffsets = new List<double>();
        for (var segmentIndex = 0; segmentIndex < _segments.Length; segmentIndex++)
        {
            var segment = _segments[segmentIndex];
            // The check runs against the component ranges, so a segment whose overlapping
            // components are all transitions contributes no offsets at all.
            if (IsSegmentEntirelyHeightTransition(segment, prefix))
            {
                continue;
            }

            rawOffsets.AddRange(segment.CalculatePlacementOffsets(placementInterval));
        }

        // Neighbouring segments can produce the same boundary offset, and offsets come back
        // unsorted, so merging happens once over the combined list.
        return SupportPlacementPreparationResultValueObject.NormalizeOffsets(rawOffsets);
    }

    /// <summary>
    /// 配置区間内の支持装置配置部材がすべて高さ変化部材かを判定する。
    /// </summary>
    private bool IsSegmentEntirelyHeightTransition(
        SupportPlacementSegmentValueObject segment,
        double[] prefix)
    {
        // Component i covers prefix[i] to prefix[i + 1]; ranges that only touch the segment within
        // 1e-6 are skipped rather than counted as overlap.
        for (var i = 0; i < _scopedComponents.Length; i++)
        {
            var start = prefix[i];
            var end = prefix[i + 1];

            // 支持装置配置区間と重なりが無い場合はスキップ
            if (end <= segment.StartOffset + 1e-6 || start >= segment.EndOffset - 1e-6)
            {
                continue;
            }

            var component = _scopedComponents[i];
            // A single overlapping ordinary component is enough to keep the segment.
            if (!component.IsHorizontalToVerticalTransition
                && !_heightDiffComponentIds.Contains(component.ElementId))
            {
                return false;
            }
        }

        // This is also reached when no component overlaps the segment, so such a segment is
        // skipped as well.
        return true;
    }

    /// <summary>
    /// 配置オフセット一覧を、許容誤差を考慮して昇順に正規化する。
    /// </summary>
    /// <param name="rawOffsets">生の配置オフセット一覧</param>
    /// <returns>正規化された配置オフセット一覧</returns>
    private static List<double> NormalizeOffsets(IReadOnlyList<double> rawOffsets)
    {
        if (rawOffsets.Count == 0)
        {
            return new List<double>();
        }

        var sorted = rawOffsets.ToList();
        sorted.Sort();

        var normalized = new List<double> { sorted[0] };
        for (var i = 1; i < sorted.Count; i++)
        {
            var current = sorted[i];
            // Each value is compared with the last kept value, not its neighbour: 1.0, 1.0000008,
            // 1.0000016 keeps 1.0 and 1.0000016.
            if (Math.Abs(current - normalized[^1]) > 1e-6)
            {
                normalized.Add(current);
            }
        }

        return normalized;
    }

    /// <summary>
    /// 対象部材の長さから部材ごとの起点距離配列を構築する。
    /// </summary>
    /// <param name="components">対象部材一覧</param>
    /// <returns>部材ごとの起点距離の配列</returns>
    private static double[] BuildPrefixLengths(
        IReadOnlyList<SupportSpanSystemComponentValueObject> components)
    {
        var prefix = new double[components.Count + 1];
        for (var i = 0; i < components.Count; i++)
        {
            // Lengths 4 and 6 give [0, 4, 10], so the array always has one more entry than there
            // are components.
            prefix[i + 1] = prefix[i] + components[i].FdLength;
        }

        return prefix;
    }

    /// <summary>
    /// 指定オフセットの位置する部材から線形補間で支持装置位置を算出し、支持装置配置エンティティを生成する。
    /// </summary>
    /// <param name="components">配置対象部材</param>
    /// <param name="prefix">部材ごとの距離配列</param>
    /// <param name="offset">配置位置</param>
    /// <param name="operationType">配置処理時の操作対象区分。</param>
    /// <returns>配置支持装置</returns>
    private static SupportEntity? FindSupportAt(
        IReadOnlyList<SupportSpanSystemComponentValueObject> components,
        IReadOnlyList<double> prefix,
        double offset,
        SupportOperationTargetTypeEnum operationType)
    {
        // The first component whose range contains the offset wins, so an offset on a shared
        // boundary such as 4 in [0, 4, 10] goes to component 0 at parameter 1.
        for (var i = 0; i < components.Count; i++)
        {
            var componentStart = prefix[i];
            var componentEnd = prefix[i + 1];
            if (offset < componentStart - 1e-6 || offset > componentEnd + 1e-6)
            {
                continue;
            }

            var component = components[i];
            var localLength = Math.Max(0.0, componentEnd - componentStart);
            // The 1e-6 tolerance above lets offsets slightly past a component end match, and the
            // clamp keeps the local offset inside the component.
            var localOffset = Math.Clamp(offset - componentStart, 0.0, localLength);
            // A zero-length component maps to its start position instead of dividing by zero; with
            // prefix [0, 4, 10] and offset 7, the local offset is 3 of 6, so the parameter is 0.5.
            var parameter = localLength <= 1e-6 ? 0.0 : localOffset / localLength;
            var position = component.StartPosition.Interpolate(component.EndPosition, parameter);

            return SupportEntity.CreateForPlacementAs(operationType, component.ElementId, position);
        }

        // Null means the offset lies beyond every component range.
        return null;
    }
}
