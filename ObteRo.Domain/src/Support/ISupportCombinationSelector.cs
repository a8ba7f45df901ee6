/*
 * Lets the user pick a support and returns the context used for combining supports.
 */
using ObteRo.Domain.Ceiling;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Routing;

namespace ObteRo.Domain.Support;

public interface ISupportCombinationSelector
{
    SupportCombinationContextEntity PickSupportForCombination();
}
