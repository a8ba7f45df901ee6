/*
 * Finds the element ids of components inside an axis-aligned bounding box, leaving out the ids
 * passed as excluded.
 */
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public interface IAdjacentSystemComponentRepository
{
    IReadOnlyList<ElementIdValueObject> FindComponentsInBoundingBox(
        AxisAlignedBoundingBoxValueObject boundingBox,
        IReadOnlyCollection<ElementIdValueObject> excludedComponentIds);
}
