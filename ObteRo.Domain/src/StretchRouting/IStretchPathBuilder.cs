/*
 * Builds a stretch path from upstream and downstream components and a direction; the between
 * components and the two parallel flags are optional and default to null and false.
 */
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.StretchRouting;

public interface IStretchPathBuilder
{
    StretchPathValueObject BuildPath(
        IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
        IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents,
        DirectionValueObject direction,
        IReadOnlyList<ConnectorComponentEntityBase>? betweenComponents = null,
        bool isUpstreamParallel = false,
        bool isDownstreamParallel = false);
}
