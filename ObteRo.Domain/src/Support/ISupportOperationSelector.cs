/*
 * Picks a support for an adjustment operation, and separately picks a target component, returned
 * as its bounding box.
 */
using ObteRo.Domain.Ceiling;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Routing;

namespace ObteRo.Domain.Support;

public interface ISupportOperationSelector
{
    SupportAdjustmentContextEntity PickSupportForOperation();

    AxisAlignedBoundingBoxValueObject PickTargetComponentBoundingBox();
}
