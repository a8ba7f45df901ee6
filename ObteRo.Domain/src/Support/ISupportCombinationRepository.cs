/*
 * Combines a primary support with secondary supports, giving the primary's new horizontal steel
 * length, bolt pitch and center position along with the operation target type.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public interface ISupportCombinationRepository
{
    void CombineSupports(
        ElementIdValueObject primarySupportId,
        SupportOperationTargetTypeEnum operationType,
        LengthValueObject newHorizontalSteelLength,
        LengthValueObject newBoltPitch,
        PositionValueObject newCenterPosition,
        IReadOnlyList<ElementIdValueObject> secondarySupportIds);
}
