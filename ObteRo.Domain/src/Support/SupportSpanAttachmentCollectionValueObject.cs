/*
 * Builds one support-span calculation result for each attachment of a requested support type by
 * laying the attachments out along a run of components and finding each support's neighbours.
 * BuildResultsForType splits the stored attachments into four lists: those of the requested type,
 * all of them, the seismic ones and those flagged as in support-span scope. It sorts each list and
 * then turns each of the last three into positions with BuildPositionMap. Neighbour lookups on
 * those position lists produce the allowable-comparison, horizontal strength and seismic strength
 * contributions of each result. The three component lists passed in are indexed by each
 * attachment's component index.
 */
using System.Collections.Immutable;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public sealed record SupportSpanAttachmentCollectionValueObject
{
    private readonly ImmutableArray<SupportSpanAttachmentValueObject> _attachments;

    public IReadOnlyList<SupportSpanAttachmentValueObject> Attachments => _attachments;

    public SupportSpanAttachmentCollectionValueObject(IReadOnlyList<SupportSpanAttachmentValueObject> attachments)
    {
        ArgumentNullException.ThrowIfNull(attachments);
        // The spread copies the caller's list into an ImmutableArray, so later changes to that
        // list do not alter this collection.
        _attachments = [.. attachments];
    }

    /// <summary>
    /// 接続する構成材の並び情報をもとに、種別ごとの支持間結果を作成する。
    /// </summary>
    public IReadOnlyList<SupportSpanCalculationResultValueObject> BuildResultsForType(
        SupportSpanSupportTypeEnum supportType,
        IReadOnlyList<double> strengthLengths,
        IReadOnlyList<double> supportSpanLengths,
        IReadOnlyList<double> strengthPrefix,
        IReadOnlyList<double> supportSpanPrefix,
        double strengthStartOffset,
        double strengthEndOffset,
        double supportSpanStartOffset,
        double supportSpanEndOffset,
        IReadOnlyList<ElementIdValueObject> componentElementIds,
        IReadOnlyList<bool> componentIsVertical,
        IReadOnlyList<double> componentFdLengths)
    {
        ArgumentNullException.ThrowIfNull(strengthLengths);
        ArgumentNullException.ThrowIfNull(supportSpanLengths);
        ArgumentNullException.ThrowIfNull(strengthPrefix);
        ArgumentNullException.ThrowIfNull(supportSpanPrefix);
        ArgumentNullException.ThrowIfNull(componentElementIds);
        ArgumentNullException.ThrowIfNull(componentIsVertical);
        ArgumentNullException.ThrowIfNull(componentFdLengths);

        List<SupportSpanAttachmentValueObject> selectedByType = [];
        List<SupportSpanAttachmentValueObject> allAttachments = [];
        List<SupportSpanAttachmentValueObject> seismicAttachments = [];
        List<SupportSpanAttachmentValueObject> supportSpanAttachments = [];

        // One pass files each attachment into every list it qualifies for, so an attachment can
        // land in several lists, and allAttachments receives every one.
        foreach (SupportSpanAttachmentValueObject attachment in _attachments)
        {
            if (attachment.Support.SupportType == supportType)
            {
                selectedByType.Add(attachment);
            }

            allAttachments.Add(attachment);

            if (attachment.Support.SupportType == SupportSpanSupportTypeEnum.Seismic)
            {
                seismicAttachments.Add(attachment);
            }

            if (attachment.IsInSupportSpanScope)
            {
                supportSpanAttachments.Add(attachment);
            }
        }

        // When no attachment has the requested type, an empty list is returned before any sorting
        // or position mapping is done.
        if (selectedByType.Count == 0)
        {
            return [];
        }

        // Sorting uses the attachment's CompareTo: component index first, then position ratio,
        // then element id value. Results come out in this order. The position lists built below
        // inherit the order, so the entries just before and after an index are treated as the
        // upstream and downstream neighbours.
        selectedByType.Sort();
        allAttachments.Sort();
        seismicAttachments.Sort();
        supportSpanAttachments.Sort();

        // The strength map covers all attachments and the seismic map covers only seismic ones,
        // both on the strength lengths and offsets. The support-span map covers only attachments
        // in support-span scope, on the support-span lengths and offsets.
        int resultCount = selectedByType.Count;

        (Dictionary<ElementIdValueObject, int> strengthMap, List<double> strengthPositions) =
            BuildPositionMap(
                allAttachments,
                strengthLengths,
                strengthPrefix,
                strengthStartOffset,
                strengthEndOffset);

        (Dictionary<ElementIdValueObject, int> seismicMap, List<double> seismicPositions) =
            BuildPositionMap(
                seismicAttachments,
                strengthLengths,
                strengthPrefix,
                strengthStartOffset,
                strengthEndOffset);

        (Dictionary<ElementIdValueObject, int> supportSpanMap, List<double> supportSpanPositions) =
            BuildPositionMap(
                supportSpanAttachments,
                supportSpanLengths,
                supportSpanPrefix,
                supportSpanStartOffset,
                supportSpanEndOffset);

        // Lengths are clamped at zero, so an end offset before the start gives 0.0 rather than a
        // negative value; for example, start 2.0 and end 1.5 give 0.0.
        double supportSpanLength = Math.Max(0.0, supportSpanEndOffset - supportSpanStartOffset);
        double strengthLength = Math.Max(0.0, strengthEndOffset - strengthStartOffset);
        List<SupportSpanCalculationResultValueObject> results = [];

        for (int index = 0; index < resultCount; index++)
        {
            SupportSpanAttachmentValueObject attachment = selectedByType[index];

            SupportSpanForAllowableComparisonValueObject supportSpanContribution;
            // An attachment missing from supportSpanMap was either not in support-span scope or
            // resolved outside the support-span offsets, and it gets an out-of-scope contribution.
            if (supportSpanMap.TryGetValue(attachment.Support.ElementId, out int supportSpanIndex))
            {
                (double position, double? upstreamNeighbor, double? downstreamNeighbor) =
                    BuildNeighborContext(supportSpanPositions, supportSpanIndex);
                supportSpanContribution =
                    SupportSpanForAllowableComparisonValueObject.CreateFromNeighbors(
                        position,
                        upstreamNeighbor,
                        downstreamNeighbor,
                        supportSpanLength);
            }
            else
            {
                supportSpanContribution = SupportSpanForAllowableComparisonValueObject.CreateOutOfScope();
            }

            HorizontalSupportSpanForStrengthCalculationValueObject strengthContribution;
            // Strength neighbours come from all attachments whatever their type, so supports of
            // other types count as neighbours for the horizontal strength contribution.
            if (TryBuildNeighborContext(
                    attachment.Support.ElementId,
                    strengthMap,
                    strengthPositions,
                    out double strengthPosition,
                    out double? strengthUpstreamNeighbor,
                    out double? strengthDownstreamNeighbor))
            {
                strengthContribution =
                    HorizontalSupportSpanForStrengthCalculationValueObject.CreateFromNeighbors(
                        strengthPosition,
                        strengthUpstreamNeighbor,
                        strengthDownstreamNeighbor,
                        strengthLength);
            }
            else
            {
                strengthContribution = HorizontalSupportSpanForStrengthCalculationValueObject.CreateOutOfScope();
            }

            SeismicSupportSpanForStrengthCalculationValueObject seismicStrengthContribution;
            // Only seismic supports get a seismic contribution, and their neighbours are taken
            // from seismic supports alone; every other support is marked out of scope.
            if (attachment.Support.SupportType == SupportSpanSupportTypeEnum.Seismic &&
                TryBuildNeighborContext(
                    attachment.Support.ElementId,
                    seismicMap,
                    seismicPositions,
                    out double seismicPosition,
                    out double? seismicUpstreamNeighbor,
                    out double? seismicDownstreamNeighbor))
            {
                seismicStrengthContribution =
                    SeismicSupportSpanForStrengthCalculationValueObject.CreateFromNeighbors(
                        seismicPosition,
                        seismicUpstreamNeighbor,
                        seismicDownstreamNeighbor,
                        strengthLength);
            }
            else
            {
                seismicStrengthContribution = SeismicSupportSpanForStrengthCalculationValueObject.CreateOutOfScope();
            }

            // The component index is used on the three parallel component lists without a range
            // check, so each list must have an entry for every component index an attachment
            // carries. elementId here is the component's id, not the support's.
            int componentIndex = attachment.ComponentIndex;
            ElementIdValueObject elementId = componentElementIds[componentIndex];
            bool isVertical = componentIsVertical[componentIndex];
            double representativeFdLength = componentFdLengths[componentIndex];
            double positionRatio = attachment.PositionRatio;

            SupportSpanCalculationResultValueObject result =
                new(attachment.Support.ElementId,
                    attachment.Support.SupportShape,
                    supportSpanContribution,
                    strengthContribution,
                    seismicStrengthContribution,
                    elementId,
                    representativeFdLength,
                    isVertical,
                    positionRatio);

            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// 指定された支持部材の位置マップ生成処理。
    /// </summary>
    private static (Dictionary<ElementIdValueObject, int> Map, List<double> Positions) BuildPositionMap(
        IReadOnlyList<SupportSpanAttachmentValueObject> attachments,
        IReadOnlyList<double> lengths,
        IReadOnlyList<double> prefix,
        double startOffset,
        double endOffset)
    {
        Dictionary<ElementIdValueObject, int> map = [];
        List<double> positions = [];

        for (int index = 0; index < attachments.Count; index++)
        {
            SupportSpanAttachmentValueObject attachment = attachments[index];
            // The anchor is the support's absolute distance along the run, from the component's
            // prefix offset plus its clamped share of the component length.
            double anchor = attachment.ResolvePosition(lengths, prefix);

            // Anchors outside the inclusive range from startOffset to endOffset are skipped and
            // get no map entry, which later yields an out-of-scope contribution; with start 1.0
            // and end 5.0, an anchor of 5.0 is kept and one of 5.1 is skipped.
            if (anchor < startOffset || anchor > endOffset)
            {
                continue;
            }

            // The map value is assigned before the add, so it equals the index of the new
            // position. A duplicate element id overwrites the earlier index, while both positions
            // stay in the list.
            map[attachment.Support.ElementId] = positions.Count;
            // Positions are stored relative to the start offset; for example, an anchor of 3.5
            // with a start of 1.0 is stored as 2.5.
            positions.Add(anchor - startOffset);
        }

        return (map, positions);
    }

    /// <summary>
    /// 指定された配置一覧をもとに、指定したインデックスの前後関係情報を作成する。
    /// </summary>
    private static (double Position, double? UpstreamNeighbor, double? DownstreamNeighbor) BuildNeighborContext(
        IReadOnlyList<double> positions,
        int index)
    {
        double position = positions[index];
        // The first entry has no upstream neighbour and the last none downstream, so a single
        // position gives both as null; positions [0.5, 2.0, 4.0] at index 1 give (2.0, 0.5, 4.0).
        double? upstreamNeighbor = index > 0 ? positions[index - 1] : null;
        double? downstreamNeighbor = index < positions.Count - 1 ? positions[index + 1] : null;

        return (position, upstreamNeighbor, downstreamNeighbor);
    }

    /// <summary>
    /// 指定された支持部材のマップから、前後関係情報を作成する。
    /// </summary>
    private static bool TryBuildNeighborContext(
        ElementIdValueObject supportId,
        IReadOnlyDictionary<ElementIdValueObject, int> indexMap,
        IReadOnlyList<double> positions,
        out double position,
        out double? upstreamNeighbor,
        out double? downstreamNeighbor)
    {
        // For an unmapped id, the out values are set only to satisfy definite assignment, and both
        // callers ignore them when false is returned.
        if (!indexMap.TryGetValue(supportId, out int index))
        {
            position = 0.0;
            upstreamNeighbor = null;
            downstreamNeighbor = null;
            return false;
        }

        (position, upstreamNeighbor, downstreamNeighbor) = BuildNeighborContext(positions, index);
        return true;
    }
}
