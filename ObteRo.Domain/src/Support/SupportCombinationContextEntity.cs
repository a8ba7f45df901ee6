/*
 * Holds one horizontal steel member's geometry for joining it with other supports, and sizes the
 * joined member. CanCombineWith checks whether two members' boxes meet in the section across this
 * member's direction. CalculateCombinedLength and CalculateNewCenterPosition both take the union
 * of the projected ranges of all supplied boxes through GetLongitudinalProjectionRange, so the
 * length and the centre come from the same range. TryCalculateBoltPitch derives a hanger bolt
 * pitch from a member length.
 */
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

/// <summary>
/// 横線鋼材組立処理の文脈を表すエンティティです。
/// </summary>
public sealed class SupportCombinationContextEntity
    : SupportOperationContextEntity
{
    public SupportCombinationContextEntity(
        ElementIdValueObject elementId,
        SupportOperationTargetTypeEnum operationType,
        DirectionValueObject horizontalSteelDirection,
        PositionValueObject position,
        AxisAlignedBoundingBoxValueObject horizontalSteelBoundingBox,
        IReadOnlyList<AxisAlignedBoundingBoxValueObject> currentSupportedComponentBoundingBoxes)
        : base(
            elementId,
            operationType,
            horizontalSteelDirection,
            position,
            horizontalSteelBoundingBox,
            currentSupportedComponentBoundingBoxes)
    {
    }

    /// <summary>
    /// 対象横線鋼材と指定サポートが組立可能か判定します。
    /// </summary>
    public bool CanCombineWith(SupportCombinationContextEntity other)
    {
        ArgumentNullException.ThrowIfNull(other);

        // Only this member's direction is passed, so the other member's direction does not enter
        // the test.
        return HorizontalSteelBoundingBox.IntersectsPerpendicularProjection(
            other.HorizontalSteelBoundingBox,
            HorizontalSteelDirection,
            widthTolerance: UnitConstants.LengthTolerance,
            heightTolerance: UnitConstants.HeightProximityToleranceFt);
    }

    /// <summary>
    /// 横線鋼材の見込み長を算出します。
    /// </summary>
    public LengthValueObject CalculateCombinedLength(
        IReadOnlyList<AxisAlignedBoundingBoxValueObject> allSupportedComponentBoundingBoxes)
    {
        ArgumentNullException.ThrowIfNull(allSupportedComponentBoundingBoxes);

        // An empty list is rejected because the projection seeds would otherwise come back
        // unchanged, giving MinValue minus MaxValue as the span.
        if (allSupportedComponentBoundingBoxes.Count == 0)
        {
            throw new ArgumentException(
                "構成部材バウンディングボックスが1件以上必要です。",
                nameof(allSupportedComponentBoundingBoxes));
        }

        var projectionRange = GetLongitudinalProjectionRange(
            allSupportedComponentBoundingBoxes);

        var totalProjectionMinimum = projectionRange.Minimum;
        var totalProjectionMaximum = projectionRange.Maximum;
        var totalSpanLengthFeet =
            totalProjectionMaximum - totalProjectionMinimum;

        // A 3 ft union span gives 3 × MmPerFt mm plus HorizontalMemberExtraLengthMillimeters.
        return new LengthValueObject(totalSpanLengthFeet * UnitConstants.MmPerFt + SupportConstants.HorizontalMemberExtraLengthMillimeters);
    }

    /// <summary>
    /// 指定実機横線鋼材バウンディングボックスの見込み長の中心に基づく
    /// 変換後の横線鋼材の新しい中心点座標を算出します。
    /// </summary>
    public PositionValueObject CalculateNewCenterPosition(
        IReadOnlyList<AxisAlignedBoundingBoxValueObject> allSupportedComponentBoundingBoxes)
    {
        ArgumentNullException.ThrowIfNull(allSupportedComponentBoundingBoxes);

        if (allSupportedComponentBoundingBoxes.Count == 0)
        {
            throw new ArgumentException(
                "構成部材バウンディングボックスが1件以上必要です。",
                nameof(allSupportedComponentBoundingBoxes));
        }

        var projectionRange = GetLongitudinalProjectionRange(
            allSupportedComponentBoundingBoxes);

        var totalProjectionMinimum = projectionRange.Minimum;
        var totalProjectionMaximum = projectionRange.Maximum;

        var newCenterProjection =
            (totalProjectionMinimum + totalProjectionMaximum) / 2.0;

        // The centre moves only along X and Y and keeps the current Z. The resulting projection
        // matches the range centre only for a unit direction with no Z component.
        var currentCenterProjection = Position.DotProduct(HorizontalSteelDirection);

        var deltaDistance = newCenterProjection - currentCenterProjection;

        return new PositionValueObject(
            Position.X + (deltaDistance * HorizontalSteelDirection.X),
            Position.Y + (deltaDistance * HorizontalSteelDirection.Y),
            Position.Z);
    }

    /// <summary>
    /// ハンガーの場合に横線鋼材長から40mmを引いたボルトピッチを算出します。
    /// ハンガー以外の場合はnullを返します。
    /// </summary>
    public LengthValueObject? TryCalculateBoltPitch(LengthValueObject horizontalSteelLength)
    {
        ArgumentNullException.ThrowIfNull(horizontalSteelLength);

        // Any operation type other than Hanger returns null, so callers must handle a missing
        // pitch.
        if (OperationType != SupportOperationTargetTypeEnum.Hanger)
        {
            return null;
        }

        // The margin is subtracted in millimetres, so the length passed in must also be in
        // millimetres, as CalculateCombinedLength returns it.
        return new LengthValueObject(horizontalSteelLength.Value - SupportConstants.HangerBoltPitchMarginMillimeters);
    }

    private (double Minimum, double Maximum) GetLongitudinalProjectionRange(
        IReadOnlyList<AxisAlignedBoundingBoxValueObject> boundingBoxes)
    {
        // Each box contributes the lower and higher of its two corner projections, so the result
        // is the union of all the projected ranges, gaps included: boxes [0, 2] and [5, 6] give
        // [0, 6].
        var totalProjectionMinimum = double.MaxValue;
        var totalProjectionMaximum = double.MinValue;

        foreach (var boundingBox in boundingBoxes)
        {
            var projectionMinimum = boundingBox.Min.DotProduct(HorizontalSteelDirection);
            var projectionMaximum = boundingBox.Max.DotProduct(HorizontalSteelDirection);

            totalProjectionMinimum = Math.Min(
                totalProjectionMinimum,
                Math.Min(projectionMinimum, projectionMaximum));
            totalProjectionMaximum = Math.Max(
                totalProjectionMaximum,
                Math.Max(projectionMinimum, projectionMaximum));
        }

        return (totalProjectionMinimum, totalProjectionMaximum);
    }
}
