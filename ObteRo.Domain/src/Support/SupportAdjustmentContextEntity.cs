/*
 * Holds the geometry of one horizontal steel member being extended or trimmed, and works out the
 * range it must cover along its own direction. Every calculation projects bounding-box corners
 * onto HorizontalSteelDirection with a dot product and compares the resulting one-dimensional
 * ranges. CalculateAdjustedLength and CalculateNewCenterPosition both call
 * CalculateSpanProjections for the same target box, so the length and the new centre describe the
 * same range. With mandatory boxes, that range is the mandatory and target union, possibly widened
 * by one existing component; without them, it is the target merged with the component at the
 * opposite end.
 */
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

/// <summary>
/// 既存サポートの延伸またはトリム処理の文脈を表すエンティティです。
/// </summary>
public sealed class SupportAdjustmentContextEntity
    : SupportOperationContextEntity
{
    public SupportAdjustmentContextEntity(
        ElementIdValueObject elementId,
        SupportOperationTargetTypeEnum operationType,
        DirectionValueObject horizontalSteelDirection,
        PositionValueObject position,
        AxisAlignedBoundingBoxValueObject horizontalSteelBoundingBox,
        IReadOnlyList<AxisAlignedBoundingBoxValueObject> currentSupportedComponentBoundingBoxes,
        IReadOnlyList<AxisAlignedBoundingBoxValueObject>? mandatoryBoundingBoxes = null)
        : base(
            elementId,
            operationType,
            horizontalSteelDirection,
            position,
            horizontalSteelBoundingBox,
            currentSupportedComponentBoundingBoxes)
    {
        // A null argument becomes an empty list, so later code tests Count instead of null, and
        // CalculateSpanProjections then takes the branch without mandatory boxes.
        MandatoryBoundingBoxes =
            mandatoryBoundingBoxes
                ?? Array.Empty<AxisAlignedBoundingBoxValueObject>();
    }

    /// <summary>
    /// 見込み長の算出対象とされた必須ダクト・配管バウンディングボックスを取得します。
    /// 指定がない場合は空です。
    /// </summary>
    public IReadOnlyList<AxisAlignedBoundingBoxValueObject>
        MandatoryBoundingBoxes { get; }

    /// <summary>
    /// 対象バウンディングボックスの長さ方向投影範囲が横線鋼材バウンディングボックスの
    /// 長さ方向投影範囲と重なるか判定します。
    /// </summary>
    /// <remarks>
    /// 両バウンディングボックスを横線鋼材方向へ投影した範囲を比較し、
    /// 範囲が重なっていれば要件を満たすと判定します。
    /// </remarks>
    public bool IsWithinHorizontalSteelSpan(
        AxisAlignedBoundingBoxValueObject targetBoundingBox)
    {
        ArgumentNullException.ThrowIfNull(targetBoundingBox);

        // Both ranges are taken on the same axis. Corners are ordered with Min and Max because a
        // direction with negative components makes the Min corner project above the Max corner.
        var direction = HorizontalSteelDirection;

        var targetProjectionMinimum = Math.Min(
            targetBoundingBox.Min.DotProduct(direction),
            targetBoundingBox.Max.DotProduct(direction));

        var targetProjectionMaximum = Math.Max(
            targetBoundingBox.Min.DotProduct(direction),
            targetBoundingBox.Max.DotProduct(direction));

        var horizontalSteelProjectionMinimum = Math.Min(
            HorizontalSteelBoundingBox.Min.DotProduct(direction),
            HorizontalSteelBoundingBox.Max.DotProduct(direction));

        var horizontalSteelProjectionMaximum = Math.Max(
            HorizontalSteelBoundingBox.Min.DotProduct(direction),
            HorizontalSteelBoundingBox.Max.DotProduct(direction));

        // This is a closed-interval overlap test, so ranges that only touch count as overlapping:
        // target [3, 5] against steel [5, 8] returns true, while [3, 4.9] returns false.
        return targetProjectionMaximum >= horizontalSteelProjectionMinimum
               && targetProjectionMinimum <= horizontalSteelProjectionMaximum;
    }

    /// <summary>
    /// 対象バウンディングボックスが横線鋼材方向と直交する断面で
    /// 横線鋼材バウンディングボックスと交差するか判定します。
    /// </summary>
    public bool IntersectsAlongHorizontalSteel(
        AxisAlignedBoundingBoxValueObject targetBoundingBox)
    {
        ArgumentNullException.ThrowIfNull(targetBoundingBox);

        // Delegates to the steel box's perpendicular-projection check, with separate tolerances
        // across the width and the height of the section.
        return HorizontalSteelBoundingBox.IntersectsPerpendicularProjection(
            targetBoundingBox,
            HorizontalSteelDirection,
            widthTolerance: UnitConstants.LengthTolerance,
            heightTolerance: UnitConstants.HeightProximityToleranceFt);
    }

    /// <summary>
    /// 横線鋼材の見込み長を算出します。
    /// 見込み長は、算出した長さ方向投影範囲の長さに合計200mmを加えた長さです。
    /// </summary>
    public LengthValueObject CalculateAdjustedLength(
        AxisAlignedBoundingBoxValueObject targetBoundingBox)
    {
        ArgumentNullException.ThrowIfNull(targetBoundingBox);

        var projectionRange = CalculateSpanProjections(targetBoundingBox);

        var totalProjectionMinimum = projectionRange.Minimum;
        var totalProjectionMaximum = projectionRange.Maximum;
        var totalSpanLengthFeet =
            totalProjectionMaximum - totalProjectionMinimum;

        // Projections are in feet, so the span is converted to millimetres before the fixed extra
        // length is added: a 2 ft span becomes 2 × MmPerFt mm plus
        // HorizontalMemberExtraLengthMillimeters.
        return new LengthValueObject(totalSpanLengthFeet * UnitConstants.MmPerFt + SupportConstants.HorizontalMemberExtraLengthMillimeters);
    }

    /// <summary>
    /// 見込み長の中心に基づく変換後の横線鋼材の新しい中心点座標を算出します。
    /// </summary>
    public PositionValueObject CalculateNewCenterPosition(
        AxisAlignedBoundingBoxValueObject targetBoundingBox)
    {
        ArgumentNullException.ThrowIfNull(targetBoundingBox);

        var projectionRange = CalculateSpanProjections(targetBoundingBox);

        var totalProjectionMinimum = projectionRange.Minimum;
        var totalProjectionMaximum = projectionRange.Maximum;

        var newCenterProjection =
            (totalProjectionMinimum + totalProjectionMaximum) / 2.0;

        // The shift is measured from the member's current position projection, not from the centre
        // of its bounding box.
        var currentCenterProjection = Position.DotProduct(HorizontalSteelDirection);

        var deltaDistance = newCenterProjection - currentCenterProjection;

        // Moves the position along the direction by the difference of projections and keeps Z.
        // With direction (1, 0, 0), a current projection of 10 and a range of [8, 14], delta is 1
        // and X grows by 1. The new projection equals the range centre only when the direction has
        // unit length and no Z component.
        return new PositionValueObject(
            Position.X + (deltaDistance * HorizontalSteelDirection.X),
            Position.Y + (deltaDistance * HorizontalSteelDirection.Y),
            Position.Z);
    }

    /// <summary>
    /// Returns the projected range, in feet along HorizontalSteelDirection, that the adjusted
    /// member has to cover for the given target box.
    /// </summary>
    private (double Minimum, double Maximum) CalculateSpanProjections(
        AxisAlignedBoundingBoxValueObject targetBoundingBox)
    {
        var direction = HorizontalSteelDirection;

        if (MandatoryBoundingBoxes.Count > 0)
        {
            // The seeds are always replaced, because this branch runs only when there is at least
            // one mandatory box.
            var mandatoryProjectionMinimum = double.MaxValue;
            var mandatoryProjectionMaximum = double.MinValue;

            foreach (var mandatoryBoundingBox in MandatoryBoundingBoxes)
            {
                var mandatoryMinimum = mandatoryBoundingBox.Min
                    .DotProduct(direction);
                var mandatoryMaximum = mandatoryBoundingBox.Max
                    .DotProduct(direction);

                mandatoryProjectionMinimum = Math.Min(
                    mandatoryProjectionMinimum,
                    Math.Min(mandatoryMinimum, mandatoryMaximum));
                mandatoryProjectionMaximum = Math.Max(
                    mandatoryProjectionMaximum,
                    Math.Max(mandatoryMinimum, mandatoryMaximum));
            }

            var targetMinimum = targetBoundingBox.Min.DotProduct(direction);
            var targetMaximum = targetBoundingBox.Max.DotProduct(direction);
            var targetProjectionMinimum = Math.Min(targetMinimum, targetMaximum);
            var targetProjectionMaximum = Math.Max(targetMinimum, targetMaximum);

            var targetCenterProjection = targetBoundingBox.Center
                .DotProduct(direction);

            // LINQ Min and Max over doubles throw on an empty sequence, so this branch needs at
            // least one current supported component box.
            var currentProjectionMinimum = CurrentSupportedComponentBoundingBoxes
                .Min(bb => Math.Min(
                    bb.Min.DotProduct(direction),
                    bb.Max.DotProduct(direction)));

            var currentProjectionMaximum = CurrentSupportedComponentBoundingBoxes
                .Max(bb => Math.Max(
                    bb.Min.DotProduct(direction),
                    bb.Max.DotProduct(direction)));

            // The range always spans the mandatory boxes and the target. The steps below decide
            // whether one existing supported component is also kept.
            var combinedProjectionMinimum = Math.Min(
                mandatoryProjectionMinimum,
                targetProjectionMinimum);

            var combinedProjectionMaximum = Math.Max(
                mandatoryProjectionMaximum,
                targetProjectionMaximum);

            var mandatoryCenter =
                (mandatoryProjectionMinimum + mandatoryProjectionMaximum) / 2.0;

            // The 0.000001 margin lets a target centred on the mandatory range fall through to the
            // final else branch instead of one of the two directional ones.
            var mandatoryIsTowardPositiveProjection =
                targetCenterProjection < mandatoryCenter - 0.000001;
            var mandatoryIsTowardNegativeProjection =
                targetCenterProjection > mandatoryCenter + 0.000001;
            var targetMaximumExtendsBeyondCurrentSpan =
                targetProjectionMaximum > currentProjectionMaximum + 0.000001;

            AxisAlignedBoundingBoxValueObject? supportingBoundingBox = null;

            // When the target lies below the mandatory centre, the component with the highest
            // centre projection is kept. Example with direction (1, 0, 0): mandatory [2, 4],
            // target [1, 3], components [0, 1] and [6, 7]; centre 2 is below 3, so [6, 7] is kept
            // and the result is [1, 7].
            if (mandatoryIsTowardPositiveProjection)
            {
                supportingBoundingBox = CurrentSupportedComponentBoundingBoxes
                    .MaxBy(bb => bb.Center.DotProduct(direction));
            }
            else if (mandatoryIsTowardNegativeProjection)
            {
                // When the target lies above the mandatory centre, the lowest component is kept
                // only if the target reaches past the current components' maximum. Otherwise the
                // result is the mandatory and target union alone.
                if (targetMaximumExtendsBeyondCurrentSpan)
                {
                    supportingBoundingBox = CurrentSupportedComponentBoundingBoxes
                        .MinBy(bb => bb.Center.DotProduct(direction));
                }
            }
            else
            {
                // The target is centred on the mandatory range here. A component is added only
                // when the mandatory range stops short of both ends of the current components.
                var mandatoryCoversCurrentSpan =
                    mandatoryProjectionMaximum
                    >= currentProjectionMaximum - 0.000001;

                var mandatoryCoversMinimumSupportedMember =
                    mandatoryProjectionMinimum
                    <= currentProjectionMinimum + 0.000001;

                if (!mandatoryCoversCurrentSpan
                    && !mandatoryCoversMinimumSupportedMember)
                {
                    var distanceToMinimum = Math.Abs(
                        mandatoryCenter - currentProjectionMinimum);
                    var distanceToMaximum = Math.Abs(
                        currentProjectionMaximum - mandatoryCenter);

                    // Ties go to the first option. When the mandatory centre is no farther from
                    // the current minimum, the component with the highest centre is kept;
                    // otherwise the one with the lowest centre is kept.
                    supportingBoundingBox =
                        distanceToMinimum <= distanceToMaximum
                            ? CurrentSupportedComponentBoundingBoxes
                                .MaxBy(bb => bb.Center.DotProduct(direction))
                            : CurrentSupportedComponentBoundingBoxes
                                .MinBy(bb => bb.Center.DotProduct(direction));
                }
            }

            // The range is widened only when a component was chosen; when none was, the mandatory
            // and target union is returned unchanged.
            if (supportingBoundingBox is not null)
            {
                var supportingMinimum = supportingBoundingBox.Min
                    .DotProduct(direction);
                var supportingMaximum = supportingBoundingBox.Max
                    .DotProduct(direction);

                combinedProjectionMinimum = Math.Min(
                    combinedProjectionMinimum,
                    Math.Min(supportingMinimum, supportingMaximum));
                combinedProjectionMaximum = Math.Max(
                    combinedProjectionMaximum,
                    Math.Max(supportingMinimum, supportingMaximum));
            }

            return (combinedProjectionMinimum, combinedProjectionMaximum);
        }

        // Without mandatory boxes, the target is compared with the member's current position. A
        // target at or beyond it keeps the component with the lowest centre, and one below it
        // keeps the highest, so the result stretches from the far-end component across the target.
        var targetCenterProjectionWithoutMandatory =
            targetBoundingBox.Center.DotProduct(direction);
        var horizontalSteelCenterProjection = Position.DotProduct(direction);

        var supportingProjectionWithoutMandatory =
            targetCenterProjectionWithoutMandatory >= horizontalSteelCenterProjection
                ? CurrentSupportedComponentBoundingBoxes
                    .MinBy(bb => bb.Center.DotProduct(direction))
                : CurrentSupportedComponentBoundingBoxes
                    .MaxBy(bb => bb.Center.DotProduct(direction));

        var supportingMinimumWithoutMandatory =
            supportingProjectionWithoutMandatory!.Min.DotProduct(direction);
        var supportingMaximumWithoutMandatory =
            supportingProjectionWithoutMandatory.Max.DotProduct(direction);

        var supportingProjectionMinimumWithoutMandatory =
            Math.Min(
                supportingMinimumWithoutMandatory,
                supportingMaximumWithoutMandatory);
        var supportingProjectionMaximumWithoutMandatory =
            Math.Max(
                supportingMinimumWithoutMandatory,
                supportingMaximumWithoutMandatory);

        var targetMinimumWithoutMandatory = targetBoundingBox.Min
            .DotProduct(direction);
        var targetMaximumWithoutMandatory = targetBoundingBox.Max
            .DotProduct(direction);

        var targetProjectionMinimumWithoutMandatory =
            Math.Min(targetMinimumWithoutMandatory, targetMaximumWithoutMandatory);
        var targetProjectionMaximumWithoutMandatory =
            Math.Max(targetMinimumWithoutMandatory, targetMaximumWithoutMandatory);

        // Example with direction (1, 0, 0): position at 5, target [8, 9] with centre 8.5,
        // components [0, 1] and [4, 6]. Since 8.5 ≥ 5, [0, 1] is selected, giving [0, 9].
        return (
            Math.Min(
                supportingProjectionMinimumWithoutMandatory,
                targetProjectionMinimumWithoutMandatory),
            Math.Max(
                supportingProjectionMaximumWithoutMandatory,
                targetProjectionMaximumWithoutMandatory));
    }
}
