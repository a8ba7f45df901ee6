/*
 * Exposes a component's single connector under the name SecondaryConnector, the same name
 * IDualConnectorComponent uses, so one property can serve both interfaces.
 */
using ObteRo.Domain.Connector;

namespace ObteRo.Domain.Routing;

public interface ISingleConnectorComponent
{
    ConnectorEntity SecondaryConnector { get; }
}
