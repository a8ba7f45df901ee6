/*
 * Sets a support's horizontal steel length and center position in one call, passing the operation
 * target type along.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public interface ISupportAdjustmentRepository
{
    void SetHorizontalSteelLengthAndPosition(
        ElementIdValueObject supportId,
        SupportOperationTargetTypeEnum operationType,
        LengthValueObject newLength,
        PositionValueObject newCenterPosition);
}
