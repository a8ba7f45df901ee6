/*
 * Picks a face as the reference plane, limited to the allowed normal directions.
 */
using ObteRo.Domain.Face;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Routing;

public interface IReferencePlaneSelector
{
    FaceValueObject SelectPlane(IReadOnlyList<DirectionValueObject> allowedNormalDirections);
}
