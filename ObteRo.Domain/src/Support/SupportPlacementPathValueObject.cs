/*
 * Cuts a path of components down to a placement scope and splits the scope's length into segments
 * wherever a component's connectors differ in height. PrepareSegments filters the stored
 * components by ID in path order, trims single-connector ends, builds cumulative lengths with
 * BuildPrefixLengths, and collects the start and end offsets of height-differing components.
 * NormalizeBoundaryOffsets then keeps only interior offsets, sorted and deduplicated.
 * BuildSegments turns them into consecutive segments from zero to the total length. The helpers
 * are static and share only ComparisonTolerance.
 */
using System.Collections.Immutable;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

/// <summary>
/// 支持材配置対象の経路を表す値オブジェクト。
/// </summary>
public sealed record SupportPlacementPathValueObject
{
    /// <summary>
    /// Filled by a collection expression in the constructor, so later changes to the caller's list
    /// do not alter the path.
    /// </summary>
    private readonly ImmutableArray<SupportSpanSystemComponentValueObject> _components;
    /// <summary>
    /// Length tolerance, in the same units as the offsets, used to drop boundaries at the scope
    /// edges, merge near-equal boundaries, skip tiny segments and treat a scope as zero length.
    /// </summary>
    private const double ComparisonTolerance = 1e-06;

    /// <summary>
    /// 経路を構成する部材群。
    /// </summary>
    public IReadOnlyList<SupportSpanSystemComponentValueObject> Components => _components;

    /// <summary>
    /// 値オブジェクトを生成する。
    /// </summary>
    /// <param name="components">経路を構成する部材群。</param>
    /// <exception cref="ArgumentNullException"><paramref name="components"/> が <c>null</c> の場合。</exception>
    public SupportPlacementPathValueObject(
        IReadOnlyList<SupportSpanSystemComponentValueObject> components)
    {
        ArgumentNullException.ThrowIfNull(components);

        _components = [.. components];
    }

    /// <summary>
    /// 配置対象範囲に応じて経路を分割し、境界条件を整理する。
    /// </summary>
    /// <param name="placementScopeComponentIds">配置対象範囲の構成部材ID群。</param>
    /// <param name="zTolerance">高さ差判定の許容差（内部単位: ft）。</param>
    /// <returns>経路分割に伴う前処理結果。</returns>
    /// <exception cref="ArgumentException">配置対象範囲が不正な場合。</exception>
    /// <exception cref="ArgumentOutOfRangeException">許容差が不正な場合。</exception>
    /// <exception cref="InvalidOperationException">経路が成立しない場合。</exception>
    public SupportPlacementPreparationResultValueObject PrepareSegments(
        IReadOnlyCollection<ElementIdValueObject> placementScopeComponentIds,
        double zTolerance)
    {
        ArgumentNullException.ThrowIfNull(placementScopeComponentIds);
        ValidateTolerance(zTolerance);

        if (placementScopeComponentIds.Count == 0)
        {
            throw new ArgumentException(
                "配置対象範囲の構成部材IDが指定されていません。",
                nameof(placementScopeComponentIds));
        }

        if (Components.Count == 0)
        {
            throw new InvalidOperationException("配置対象経路の構成部材が存在しません。");
        }

        // A set makes the filter below a single lookup per component; duplicate scope IDs collapse
        // and IDs not on the path are ignored.
        HashSet<ElementIdValueObject> scopeIdSet = [];
        foreach (ElementIdValueObject elementId in placementScopeComponentIds)
        {
            scopeIdSet.Add(elementId);
        }

        // Components stay in path order, not in the order of the scope IDs, because offsets are
        // accumulated along this list.
        List<SupportSpanSystemComponentValueObject> scopedComponents = [];
        foreach (SupportSpanSystemComponentValueObject component in Components)
        {
            if (scopeIdSet.Contains(component.ElementId))
            {
                scopedComponents.Add(component);
            }
        }

        // A component with exactly one connector at either end is dropped only while at least two
        // remain; with two such components the first is removed and the survivor is kept, since
        // the count is then one.
        if (scopedComponents.Count >= 2 && scopedComponents[0].Connectors.Count == 1)
        {
            scopedComponents.RemoveAt(0);
        }

        if (scopedComponents.Count >= 2 && scopedComponents[^1].Connectors.Count == 1)
        {
            scopedComponents.RemoveAt(scopedComponents.Count - 1);
        }

        // Trimming always leaves at least one component, so this is reached only when no path
        // component matched the scope.
        if (scopedComponents.Count == 0)
        {
            throw new InvalidOperationException("配置対象範囲の構成部材が経路上に存在しません。");
        }

        double[] prefixLengths = BuildPrefixLengths(scopedComponents);
        double scopeStartOffset = 0.0;
        double scopeEndOffset = prefixLengths[scopedComponents.Count];

        // A scope whose summed length is within tolerance of zero returns its components with no
        // boundaries, no segments and null instead of a height ID set.
        if (scopeEndOffset <= ComparisonTolerance)
        {
            return new SupportPlacementPreparationResultValueObject(
                scopedComponents,
                [],
                [],
                null);
        }

        // Example: lengths 3, 4 and 5 give prefix lengths 0, 3, 7 and 12; if only the middle one
        // differs in height, the raw boundaries are 3 and 7 and the segments are 0 to 3, 3 to 7
        // and 7 to 12.
        List<double> rawBoundaryOffsets = [];
        HashSet<ElementIdValueObject> heightAdjustedElementIds = [];
        for (int index = 0; index < scopedComponents.Count; index++)
        {
            SupportSpanSystemComponentValueObject component = scopedComponents[index];
            // Both ends of a height-differing component become boundaries, and the set records
            // each such ID once.
            if (component.HasConnectorHeightDifference(zTolerance))
            {
                heightAdjustedElementIds.Add(component.ElementId);
                double componentStartOffset = prefixLengths[index];
                double componentEndOffset = prefixLengths[index + 1];
                rawBoundaryOffsets.Add(componentStartOffset);
                rawBoundaryOffsets.Add(componentEndOffset);
            }
        }

        // Edge offsets are removed here, so a height-differing first component adds only its end:
        // with lengths 3 and 9, raw offsets 0 and 3 become the single boundary 3.
        List<double> boundaryOffsets = NormalizeBoundaryOffsets(
            rawBoundaryOffsets,
            scopeStartOffset,
            scopeEndOffset);

        List<SupportPlacementSegmentValueObject> segments = BuildSegments(
            boundaryOffsets,
            scopeStartOffset,
            scopeEndOffset);

        return new SupportPlacementPreparationResultValueObject(
            scopedComponents,
            boundaryOffsets,
            segments,
            heightAdjustedElementIds);
    }

    /// <summary>
    /// 高さ差判定の許容差が正常であることを検証する。
    /// </summary>
    /// <param name="zTolerance">高さ差判定の許容差（内部単位: ft）。</param>
    private static void ValidateTolerance(double zTolerance)
    {
        if (double.IsNaN(zTolerance) || double.IsInfinity(zTolerance))
        {
            throw new ArgumentOutOfRangeException(
                nameof(zTolerance),
                "高さ差判定の許容差は有限値である必要があります。");
        }

        if (zTolerance < 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(zTolerance),
                "高さ差判定の許容差は0以上である必要があります。");
        }
    }

    /// <summary>
    /// 配置対象部材群における始点からの累積長を構築する。
    /// </summary>
    /// <param name="scopedComponents">配置対象範囲に含まれる部材群。</param>
    /// <returns>累積長配列。インデックスが部材数に対応する。</returns>
    private static double[] BuildPrefixLengths(
        IReadOnlyList<SupportSpanSystemComponentValueObject> scopedComponents)
    {
        // Slot i holds the length before component i, so component i spans slots i and i+1 and the
        // last slot is the total scope length.
        double[] prefixLengths = new double[scopedComponents.Count + 1];
        for (int index = 0; index < scopedComponents.Count; index++)
        {
            prefixLengths[index + 1] = prefixLengths[index] + scopedComponents[index].FdLength;
        }

        return prefixLengths;
    }

    /// <summary>
    /// 境界オフセット群を範囲内に補正し、昇順・重複除去済みの配列を返す。
    /// </summary>
    /// <param name="rawBoundaryOffsets">補正前の境界オフセット群（内部単位: ft）。</param>
    /// <param name="scopeStartOffset">配置対象範囲の開始オフセット（内部単位: ft）。</param>
    /// <param name="scopeEndOffset">配置対象範囲の終了オフセット（内部単位: ft）。</param>
    /// <returns>範囲内境界オフセット群。</returns>
    private static List<double> NormalizeBoundaryOffsets(
        IReadOnlyList<double> rawBoundaryOffsets,
        double scopeStartOffset,
        double scopeEndOffset)
    {
        List<double> boundaryOffsets = [];
        const double scopeEdgeTolerance = ComparisonTolerance;

        for (int index = 0; index < rawBoundaryOffsets.Count; index++)
        {
            double offset = rawBoundaryOffsets[index];
            // Offsets within tolerance of either edge are dropped, because a boundary there would
            // only mark an empty piece at the scope's start or end.
            if (offset <= scopeStartOffset + scopeEdgeTolerance
                || offset >= scopeEndOffset - scopeEdgeTolerance)
            {
                continue;
            }

            boundaryOffsets.Add(offset);
        }

        // Sorting must come before deduplication, which compares each offset only with the last
        // one kept.
        boundaryOffsets.Sort();

        if (boundaryOffsets.Count <= 1)
        {
            return boundaryOffsets;
        }

        List<double> deduplicatedOffsets = [boundaryOffsets[0]];
        for (int index = 1; index < boundaryOffsets.Count; index++)
        {
            double current = boundaryOffsets[index];
            double last = deduplicatedOffsets[^1];
            // Adjacent height-differing components share an offset, such as 7 from the end of one
            // and the start of the next; only the first copy is kept.
            if (Math.Abs(current - last) <= scopeEdgeTolerance)
            {
                continue;
            }

            deduplicatedOffsets.Add(current);
        }

        return deduplicatedOffsets;
    }

    /// <summary>
    /// 境界オフセット群から配置対象セグメント群を構築する。
    /// </summary>
    /// <param name="boundaryOffsets">昇順・重複除去済みの範囲内境界オフセット群（内部単位: ft）。</param>
    /// <param name="scopeStartOffset">配置対象範囲の開始オフセット（内部単位: ft）。</param>
    /// <param name="scopeEndOffset">配置対象範囲の終了オフセット（内部単位: ft）。</param>
    /// <returns>配置対象セグメント群。</returns>
    private static List<SupportPlacementSegmentValueObject> BuildSegments(
        IReadOnlyList<double> boundaryOffsets,
        double scopeStartOffset,
        double scopeEndOffset)
    {
        List<SupportPlacementSegmentValueObject> segments = [];
        double currentStart = scopeStartOffset;
        for (int index = 0; index < boundaryOffsets.Count; index++)
        {
            double boundary = boundaryOffsets[index];
            // Pieces no longer than the tolerance are skipped, but the boundary still becomes the
            // next start, so no gap opens between segments.
            if (boundary - currentStart > ComparisonTolerance)
            {
                segments.Add(new SupportPlacementSegmentValueObject(currentStart, boundary));
            }

            currentStart = boundary;
        }

        // Closes the last piece from the final boundary, or the whole scope when there are no
        // boundaries, up to the total length.
        if (scopeEndOffset - currentStart > ComparisonTolerance)
        {
            segments.Add(new SupportPlacementSegmentValueObject(currentStart, scopeEndOffset));
        }

        return segments;
    }
}
