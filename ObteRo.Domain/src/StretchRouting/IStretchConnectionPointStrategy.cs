/*
 * Builds stretch connection points for one component: BuildRawPoints adds to a list the caller
 * passes in, with a parallel-movement flag, while BuildBetweenPoints returns a new list along a
 * direction.
 */
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.StretchRouting;

public interface IStretchConnectionPointStrategy
{
    void BuildRawPoints(
        List<StretchConnectionPointValueObject> rawPath,
        ConnectorComponentEntityBase component,
        bool isParallelMovement);

    List<StretchConnectionPointValueObject> BuildBetweenPoints(
        ConnectorComponentEntityBase component,
        DirectionValueObject direction);
}
