/*
 * From a selected busduct id, gets the traversal of seismic system components, and separately gets
 * the components that fall within a given set of placement scope ids.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.SystemComponent;

public interface ISeismicSystemComponentRepository
{
    SeismicSystemComponentTraversalValueObject GetTraversalFromBusduct(ElementIdValueObject selectedBusductId);

    IReadOnlyList<SeismicSystemComponentEntity> GetPlacementScopeComponents(
        ElementIdValueObject selectedBusductId,
        IReadOnlyCollection<ElementIdValueObject> placementScopeComponentIds);
}
