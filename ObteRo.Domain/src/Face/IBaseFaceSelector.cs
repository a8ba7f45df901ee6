/*
 * Declares how a base face is picked from busduct entities, limited to the allowed normal
 * directions, along with calls that apply a highlight to ducts and later restore it.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Face;

public interface IBaseFaceSelector
{
    FaceValueObject SelectBaseFace(IReadOnlyList<RoutingBusductEntity> ductEntities, IReadOnlyList<DirectionValueObject> allowedNormalDirections);

    void ApplyHighlight(IReadOnlyList<RoutingBusductEntity> ductEntities);

    void RestoreHighlight();
}
