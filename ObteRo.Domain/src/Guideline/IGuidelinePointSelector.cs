/*
 * Picks a position against a list of guidelines; the second form also returns the guideline the
 * point belongs to, as a nullable tuple.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Guideline;

public interface IGuidelinePointSelector
{
    PositionValueObject SelectPoint(IReadOnlyList<GuidelineEntity> guidelines);

    (PositionValueObject Point, GuidelineEntity TargetGuideline)? SelectPointWithGuideline(IReadOnlyList<GuidelineEntity> guidelines);
}
