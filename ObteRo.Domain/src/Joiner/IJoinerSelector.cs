/*
 * Lets the user pick one routing joiner for a route join.
 */
namespace ObteRo.Domain.Joiner;

public interface IJoinerSelector
{
    RoutingJoinerEntity SelectJoinerForRouteJoin();
}
