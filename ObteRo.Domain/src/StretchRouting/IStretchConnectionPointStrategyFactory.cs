/*
 * Returns the connection-point strategy for a component shape, with separate choices for the
 * upstream and downstream sides.
 */
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.StretchRouting;

public interface IStretchConnectionPointStrategyFactory
{
    IStretchConnectionPointStrategy GetUpstreamStrategy(ComponentShape shape);

    IStretchConnectionPointStrategy GetDownstreamStrategy(ComponentShape shape);
}
