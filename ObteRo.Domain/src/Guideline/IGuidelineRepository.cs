/*
 * Guideline storage that creates normal, directional and symmetric guidelines, builds orthogonal
 * guidelines from a base point, and clears them all. Unlike the creation port, each single-line
 * create here also takes a plane normal, and only this interface offers a symmetric guideline.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Guideline;

public interface IGuidelineRepository
{
    GuidelineEntity CreateNormalGuideline(PositionValueObject origin, DirectionValueObject direction, DirectionValueObject planeNormal);

    GuidelineEntity CreateDirectionalGuideline(PositionValueObject basePoint, DirectionValueObject lineDirection, DirectionValueObject planeNormal);

    GuidelineEntity CreateSymmetricGuideline(PositionValueObject basePoint, DirectionValueObject lineDirection, DirectionValueObject planeNormal);

    IReadOnlyList<GuidelineEntity> CreateOrthogonalGuidelines(PositionValueObject basePoint);

    void ClearAll();
}
