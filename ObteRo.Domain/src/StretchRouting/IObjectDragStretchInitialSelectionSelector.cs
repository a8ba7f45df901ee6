/*
 * Lets the user select the routing components that a drag stretch starts from.
 */
using ObteRo.Domain.Routing;

namespace ObteRo.Domain.StretchRouting;

public interface IObjectDragStretchInitialSelectionSelector
{
    IReadOnlyList<IRoutingComponent> SelectComponents();
}
