/*
 * Exposes a component's primary and secondary connectors.
 */
using ObteRo.Domain.Connector;

namespace ObteRo.Domain.Routing;

public interface IDualConnectorComponent
{
    ConnectorEntity PrimaryConnector { get; }

    ConnectorEntity SecondaryConnector { get; }
}
