/*
 * Reworks stretch-path vertex lists, with thresholds given in millimetres and converted to feet
 * through UnitConstants.MmPerFt. RoundPathPoints snaps each interior vertex onto a neighbour that
 * lies within the threshold, always judging against the unmodified input, and then drops
 * consecutive duplicates. RoundShortAxisOffsetAndStraighten handles only single-axis stretch
 * directions. It tries the stretch axis first, then its orthogonal axes, and returns the first
 * result that a helper manages to change. The helpers edit a private copy of the list, and neither
 * public method writes to the caller's list.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.Geometry;

namespace ObteRo.Domain.StretchRouting;

/// <summary>
/// 中継点ドラッグ時の丸め判定と、伸縮パス点列の整形を行うドメインサービス。
/// 丸めは前後頂点へのスナップのみ（頂点追加なし）。
/// </summary>
public static class StretchDragThresholdRoundingDomainService
{
    /// <summary>
    /// Default threshold in millimetres for the optional parameter of both public methods.
    /// </summary>
    public const double DefaultThresholdMm = 100d;

    /// <summary>
    /// Absolute tolerance used for axis-value comparisons, run deltas and duplicate removal in the
    /// straightening path.
    /// </summary>
    private const double Tolerance = 1e-09;

    /// <summary>
    /// 中間頂点が前後の頂点と閾値以内なら近い側へスナップし、連続する重複を除いた頂点列を返す。
    /// </summary>
    public static IReadOnlyList<PositionValueObject> RoundPathPoints(
        IReadOnlyList<PositionValueObject> pathPoints,
        double thresholdMm = DefaultThresholdMm)
    {
        ArgumentNullException.ThrowIfNull(pathPoints);

        // 頂点が2点のパスは { 始点, 終点 } なので、中間点はありません。
        // その場合は、丸めアルゴリズムを実行せずに元の点列をそのまま返します。
        if (pathPoints.Count < 3)
        {
            // Even this early exit returns a new list holding the same points.
            return [.. pathPoints];
        }

        // mm から Revit 内部単位（フィート）へ変換
        double thresholdFt = thresholdMm / UnitConstants.MmPerFt;

        // Read-only snapshot used for every decision, so a vertex that was already snapped does
        // not affect its successor: for A,B,C where B snaps onto A, C is still compared with B's
        // original position.
        List<PositionValueObject> sourcePoints =
        [
            .. pathPoints,
        ];

        // Working copy that receives the snapped positions.
        List<PositionValueObject> points =
        [
            .. pathPoints,
        ];

        // 先頭・末尾は固定し、中間点のみ判定（判定には元の座標を使う）
        for (int index = 1; index < points.Count - 1; index++)
        {
            PositionValueObject current = sourcePoints[index];
            PositionValueObject previous = sourcePoints[index - 1];
            PositionValueObject next = sourcePoints[index + 1];

            // The comparisons are inclusive, so a distance exactly equal to the threshold still
            // snaps; e.g. with a 0.3 ft threshold, previous 0.2 ft and next 0.1 ft, the vertex
            // snaps to next.
            double previousDistance = current.DistanceTo(previous);
            double nextDistance = current.DistanceTo(next);
            bool snapToPrevious = previousDistance <= thresholdFt;
            bool snapToNext = nextDistance <= thresholdFt;

            // 前の座標と次の座標の両方が近い場合は近いほうにスナップする。
            // 前と次の座標の距離が等しい場合は、前の座標にマージする。
            if (snapToPrevious || snapToNext)
            {
                PositionValueObject snappedPoint;
                if (snapToPrevious && snapToNext)
                {
                    // 前点と次点の両方が閾値内 → どちらか近い側へスナップ
                    snappedPoint = previousDistance <= nextDistance ? previous : next;
                }
                else if (snapToPrevious)
                {
                    // 前点のみ閾値内
                    snappedPoint = previous;
                }
                else
                {
                    // 次点のみ閾値内
                    snappedPoint = next;
                }

                // The vertex now equals a neighbour's original position, creating a duplicate that
                // the final pass collapses.
                points[index] = snappedPoint;
            }
        }

        // Collapses the duplicates that snapping created, using a 1e-06 tolerance, so the result
        // can be shorter than the input.
        return PositionValueObject.RemoveConsecutiveDuplicates(points, 1e-06);
    }

    /// <summary>
    /// 閾値以内の短い軸方向オフセットを前後の run に揃えて直線化し、不要な頂点を削る。
    /// 伸縮軸、続いてその直交軸の順に試し、最初に適用できた結果を返す。
    /// </summary>
    public static IReadOnlyList<PositionValueObject> RoundShortAxisOffsetAndStraighten(
        IReadOnlyList<PositionValueObject> pathPoints,
        DirectionValueObject direction,
        double thresholdMm = DefaultThresholdMm)
    {
        ArgumentNullException.ThrowIfNull(pathPoints);
        ArgumentNullException.ThrowIfNull(direction);

        // パスが3点未満、もしくは方向ベクトルが0の場合は、元の点列の複製をそのまま返す
        if (pathPoints.Count < 3 || direction.IsZero())
        {
            return [.. pathPoints];
        }

        StretchAxis? stretchAxisOrNull = StretchAxisDomainService.TryGetSingleStretchAxis(direction);

        // 単一軸方向の移動以外は処理しない
        if (!stretchAxisOrNull.HasValue)
        {
            return [.. pathPoints];
        }

        StretchAxis stretchAxis = stretchAxisOrNull.Value;
        double thresholdFt = thresholdMm / UnitConstants.MmPerFt;

        // 伸縮軸を優先し、続いて直交軸を試す。
        StretchAxis[] axisPriority =
        [
            stretchAxis,
            .. StretchAxisDomainService.GetOrthogonalAxes(stretchAxis)
        ];

        foreach (StretchAxis offsetAxis in axisPriority)
        {
            // Each axis attempt starts from a fresh copy of the input; a helper only edits the
            // list when it returns true.
            List<PositionValueObject> rounded = [.. pathPoints];

            // 中間 run で直線化できる場合はそちらを優先する
            bool applied = TryRoundMiddleRunBetweenShortAxisOffsets(rounded, offsetAxis, thresholdFt)
                || TryRoundSingleShortAxisOffsetAndStraighten(rounded, direction, stretchAxis, offsetAxis, thresholdFt);

            if (applied)
            {
                // Removes the zero-length segments that snapping leaves behind, using the tighter
                // Tolerance rather than RoundPathPoints' 1e-06.
                return PositionValueObject.RemoveConsecutiveDuplicatesWithTolerance(rounded, Tolerance);
            }
        }

        // No axis produced a change, so a copy of the input is returned.
        return [.. pathPoints];
    }

    /// <summary>
    /// 軸に沿った2つの区間に挟まれた中間 run の軸値を、閾値以内の区間側の値に揃える。
    /// </summary>
    private static bool TryRoundMiddleRunBetweenShortAxisOffsets(
        List<PositionValueObject> points,
        StretchAxis axis,
        double thresholdFt)
    {
        // Looks for an along-axis segment, then zero or more segments off the axis, then another
        // along-axis segment; the bound leaves at least four points from startIndex onward.
        for (int startIndex = 0; startIndex < points.Count - 3; startIndex++)
        {
            int aligned1 = startIndex + 1;
            if (!StretchAxisDomainService.IsSegmentAlongAxis(points[startIndex], points[aligned1], axis))
            {
                continue;
            }

            int offsetIndex = aligned1;
            // Stops at the first following segment that lies along the axis, so offsetIndex
            // becomes that segment's start.
            while (offsetIndex < points.Count - 1 &&
                !StretchAxisDomainService.IsSegmentAlongAxis(points[offsetIndex], points[offsetIndex + 1], axis))
            {
                offsetIndex++;
            }

            // No second along-axis segment exists before the end, so the next start is tried.
            if (offsetIndex >= points.Count - 1)
            {
                continue;
            }

            int aligned2 = offsetIndex + 1;
            if (!StretchAxisDomainService.IsSegmentAlongAxis(points[offsetIndex], points[aligned2], axis))
            {
                continue;
            }

            double distanceBefore = StretchAxisDomainService.GetAxisDistance(points[startIndex], points[aligned1], axis);
            double distanceAfter = StretchAxisDomainService.GetAxisDistance(points[offsetIndex], points[aligned2], axis);
            bool beforeWithinThreshold = distanceBefore <= thresholdFt;
            bool afterWithinThreshold = distanceAfter <= thresholdFt;

            if (!beforeWithinThreshold && !afterWithinThreshold)
            {
                continue;
            }

            // The endpoints startIndex and aligned2 stay fixed and the run between them moves to
            // one of their values. Example: z values 0, 0.1, …, 0.1, 1.0 with a 0.3 ft threshold
            // give aligned value 0, and the first segment shrinks to zero length.
            double beforeValue = StretchAxisDomainService.GetAxisValue(points[startIndex], axis);
            double afterValue = StretchAxisDomainService.GetAxisValue(points[aligned2], axis);

            double alignedValue;
            if (beforeWithinThreshold && afterWithinThreshold)
            {
                if (Math.Abs(beforeValue - afterValue) <= Tolerance)
                {
                    alignedValue = beforeValue;
                }
                else
                {
                    // When both segments are within the threshold, the shorter one collapses, and
                    // a tie favours the value before the run.
                    alignedValue = distanceBefore <= distanceAfter ? beforeValue : afterValue;
                }
            }
            else if (beforeWithinThreshold)
            {
                alignedValue = beforeValue;
            }
            else
            {
                alignedValue = afterValue;
            }

            // Only aligned1 through offsetIndex are rewritten on the axis; their other coordinates
            // are kept.
            for (int index = aligned1; index <= offsetIndex; index++)
            {
                points[index] = StretchAxisDomainService.SetAxisValue(points[index], axis, alignedValue);
            }

            // A call handles at most one run, namely the first match from the start of the list.
            return true;
        }

        return false;
    }

    /// <summary>
    /// offset 軸に沿った閾値以内の短段を探し、前後の run に合わせてスナップする。
    /// <para>1) offset 軸が伸縮軸と同じ場合、短段が伸縮方向と逆向きで前の run があれば前の run を、そうでなく後ろの run があれば後ろの run を揃える。</para>
    /// <para>2) offset 軸が伸縮軸と異なる場合、後ろの run、前の run の順に揃える。</para>
    /// </summary>
    private static bool TryRoundSingleShortAxisOffsetAndStraighten(
        List<PositionValueObject> points,
        DirectionValueObject direction,
        StretchAxis stretchAxis,
        StretchAxis offsetAxis,
        double thresholdFt)
    {
        // The sign of the direction's stretch-axis component is later used to tell whether a short
        // step goes against the stretch.
        double directionStretchValue = StretchAxisDomainService.GetAxisValue(direction, stretchAxis);

        for (int index = 0; index < points.Count - 1; index++)
        {
            PositionValueObject shortSegmentStart = points[index];
            PositionValueObject shortSegmentEnd = points[index + 1];

            // The helper decides whether this segment is a short step along offsetAxis within the
            // threshold.
            if (!StretchAxisDomainService.IsShortSegmentAlongAxis(shortSegmentStart, shortSegmentEnd, offsetAxis, thresholdFt))
            {
                continue;
            }

            double offsetDelta = StretchAxisDomainService.GetAxisValue(shortSegmentEnd, offsetAxis)
                - StretchAxisDomainService.GetAxisValue(shortSegmentStart, offsetAxis);

            // A step with no real movement on offsetAxis has nothing to snap.
            if (Math.Abs(offsetDelta) <= Tolerance)
            {
                continue;
            }

            // These are the stretch-axis changes of the segments just before and after the step;
            // out-of-range indexes give 0, so the first segment has no before run and the last has
            // no after run.
            double beforeDelta = GetRunDelta(points, index - 1, stretchAxis);
            double afterDelta = GetRunDelta(points, index + 1, stretchAxis);
            bool hasBeforeRun = Math.Abs(beforeDelta) > Tolerance;
            bool hasAfterRun = Math.Abs(afterDelta) > Tolerance;

            if (offsetAxis == stretchAxis)
            {
                // A negative product means the step opposes the stretch, e.g. direction +X with
                // step Δx = -0.1.
                if (offsetDelta * directionStretchValue < 0d && hasBeforeRun)
                {
                    SnapPreviousRunToNext(points, index, offsetAxis);
                    return true;
                }

                // Reached when the step follows the direction or there is no run before it.
                if (hasAfterRun)
                {
                    SnapFollowingRunToCurrent(points, index, offsetAxis);
                    return true;
                }
            }
            else
            {
                if (hasAfterRun)
                {
                    SnapFollowingRunToCurrent(points, index, offsetAxis);
                    return true;
                }

                if (hasBeforeRun)
                {
                    SnapPreviousRunToNext(points, index, offsetAxis);
                    return true;
                }
            }
        }

        // No step could be snapped, and the list is unchanged.
        return false;
    }

    /// <summary>
    /// 短段の直前の run の始点から短段の始点までの offsetAxis 値を、短段の終点の値に揃える。
    /// </summary>
    private static void SnapPreviousRunToNext(
        List<PositionValueObject> points,
        int offsetStartIndex,
        StretchAxis offsetAxis)
    {
        // Points from the end of the previous along-axis segment through the step's start take the
        // step's end value, so that preceding segment absorbs the step.
        int runStartIndex = FindPreviousRunStartIndex(points, offsetStartIndex, offsetAxis);
        double targetValue = StretchAxisDomainService.GetAxisValue(points[offsetStartIndex + 1], offsetAxis);

        for (int index = runStartIndex; index <= offsetStartIndex; index++)
        {
            points[index] = StretchAxisDomainService.SetAxisValue(points[index], offsetAxis, targetValue);
        }
    }

    /// <summary>
    /// 短段の終点から後ろの run の終点までの offsetAxis 値を、短段の始点の値に揃える。
    /// </summary>
    private static void SnapFollowingRunToCurrent(
        List<PositionValueObject> points,
        int offsetStartIndex,
        StretchAxis offsetAxis)
    {
        // Points from the step's end up to the start of the next along-axis segment take the
        // step's start value, so that following segment absorbs the step.
        int followingRunEndIndex = FindFollowingRunEndIndex(points, offsetStartIndex + 1, offsetAxis);
        double targetValue = StretchAxisDomainService.GetAxisValue(points[offsetStartIndex], offsetAxis);

        for (int index = offsetStartIndex + 1; index <= followingRunEndIndex; index++)
        {
            points[index] = StretchAxisDomainService.SetAxisValue(points[index], offsetAxis, targetValue);
        }
    }

    /// <summary>
    /// Returns the change along stretchAxis across the segment starting at segmentStartIndex, or 0
    /// when that segment does not exist.
    /// </summary>
    private static double GetRunDelta(
        IReadOnlyList<PositionValueObject> points,
        int segmentStartIndex,
        StretchAxis stretchAxis)
    {
        if (segmentStartIndex < 0 || segmentStartIndex >= points.Count - 1)
        {
            return 0d;
        }

        return StretchAxisDomainService.GetAxisValue(points[segmentStartIndex + 1], stretchAxis)
            - StretchAxisDomainService.GetAxisValue(points[segmentStartIndex], stretchAxis);
    }

    private static int FindPreviousRunStartIndex(
        IReadOnlyList<PositionValueObject> points,
        int offsetStartIndex,
        StretchAxis axis)
    {
        int index = offsetStartIndex;
        // Walks back over off-axis segments and stops at 0 or at the end of an along-axis segment;
        // if the segment ending at offsetStartIndex already lies along the axis, only that point
        // moves.
        while (index > 0 && !StretchAxisDomainService.IsSegmentAlongAxis(points[index - 1], points[index], axis))
        {
            index--;
        }

        return index;
    }

    private static int FindFollowingRunEndIndex(
        IReadOnlyList<PositionValueObject> points,
        int offsetEndIndex,
        StretchAxis axis)
    {
        int index = offsetEndIndex;
        // Walks forward and stops at the last point or at the start of the next along-axis
        // segment.
        while (index < points.Count - 1 &&
            !StretchAxisDomainService.IsSegmentAlongAxis(points[index], points[index + 1], axis))
        {
            index++;
        }

        return index;
    }
}
