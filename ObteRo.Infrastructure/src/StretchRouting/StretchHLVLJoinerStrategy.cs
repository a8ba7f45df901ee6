/*
 * Produces a single path point at a joiner component's position, tagged with its shape; the
 * between variant shifts that point by the direction vector and returns it as a one-element list.
 */
using System;
using System.Collections.Generic;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StretchRouting;

namespace ObteRo.Infrastructure.StretchRouting;

/// <summary>
/// 컴포넌트의 Position을 RawPath에 추가한다.
/// Between 구간에서는 Position을 direction만큼 이동한 점을 사용한다.
/// </summary>
public class StretchHLVLJoinerStrategy : IStretchConnectionPointStrategy
{
    /// <summary>
    /// Appends exactly one point per joiner, and the point carries the component's shape so later
    /// filters that check Shape can recognise it.
    /// </summary>
    public void BuildRawPoints(List<StretchConnectionPointValueObject> rawPath, ConnectorComponentEntityBase component, bool isParallelMovement)
    {
        ArgumentNullException.ThrowIfNull(rawPath);
        ArgumentNullException.ThrowIfNull(component);

        var position = component.Position;
        var shape = component.Shape;
        rawPath.Add(new StretchConnectionPointValueObject(shape, position));
    }

    public List<StretchConnectionPointValueObject> BuildBetweenPoints(ConnectorComponentEntityBase component, DirectionValueObject direction)
    {
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(direction);

        var position = component.Position;
        var shape = component.Shape;
        // The direction is added as a whole vector, not a unit step: position (10, 0, 5) with
        // direction (0, 3, 0) gives (10, 3, 5).
        var movedPosition = new PositionValueObject(position.X + direction.X, position.Y + direction.Y, position.Z + direction.Z);

        return [new StretchConnectionPointValueObject(shape, movedPosition)];
    }
}
