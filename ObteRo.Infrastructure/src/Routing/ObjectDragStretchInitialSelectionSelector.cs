/*
 * Supplies the components a drag stretch starts from by returning whatever the repository's
 * SelectRoutingComponents yields, with no filtering; the constructor rejects a null repository.
 */
using ObteRo.Domain.Routing;
using ObteRo.Domain.StretchRouting;

namespace ObteRo.Infrastructure.Routing;

public sealed class ObjectDragStretchInitialSelectionSelector
    : IObjectDragStretchInitialSelectionSelector
{
    private readonly IRoutingComponentRepository _routingComponentRepository;

    public ObjectDragStretchInitialSelectionSelector(
        IRoutingComponentRepository routingComponentRepository)
    {
        _routingComponentRepository = routingComponentRepository
            ?? throw new ArgumentNullException(nameof(routingComponentRepository));
    }

    public IReadOnlyList<IRoutingComponent> SelectComponents()
    {
        return _routingComponentRepository.SelectRoutingComponents();
    }
}
