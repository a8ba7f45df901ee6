/*
 * Creates model components from a stretch path between a start connector and an end connector.
 */
using ObteRo.Domain.Connector;

namespace ObteRo.Domain.StretchRouting;

public interface IStretchRouteCreator
{
    void CreateComponentsFromPath(
        StretchPathValueObject path,
        ConnectorEntity startConnector,
        ConnectorEntity endConnector);
}
