/*
 * Port that creates route guidelines: a normal line from an origin and direction, a directional
 * line through a base point, a set of orthogonal lines from one base point, and a clear-all.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Guideline;

public interface ICreateRouteGuidelinePort
{
    GuidelineEntity CreateNormalGuideline(PositionValueObject origin, DirectionValueObject direction);

    GuidelineEntity CreateDirectionalGuideline(PositionValueObject basePoint, DirectionValueObject lineDirection);

    IReadOnlyList<GuidelineEntity> CreateOrthogonalGuidelines(PositionValueObject basePoint);

    void ClearAll();
}
