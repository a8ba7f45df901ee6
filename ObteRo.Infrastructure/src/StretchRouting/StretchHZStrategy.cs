/*
 * Produces a component's two path points by intersecting, for each connector, a line through the
 * component's position along that connector's plane normal with that connector's axis. A null
 * intersection falls back to the connector's origin. The constructor flag only sets the order in
 * which BuildRawPoints appends the pair, and BuildBetweenPoints returns the same pair shifted by
 * the direction.
 */
using System;
using System.Collections.Generic;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StretchRouting;

namespace ObteRo.Infrastructure.StretchRouting;

/// <summary>
/// Position에서 각 커넥터의 PlaneNormal 방향으로 뻗은 선과
/// PrimaryConnector 축 선 / SecondaryConnector 축 선의 교점.
/// 교점의 순서는 Upstream(연결 대상 방향)/Downstream(연결되는 방향) 에 따라 다르다.
/// </summary>
public class StretchHZStrategy(bool isUpstream) : IStretchConnectionPointStrategy
{
    /// <summary>
    /// For primary point P and secondary point S, upstream appends S then P and downstream appends
    /// P then S.
    /// </summary>
    public void BuildRawPoints(List<StretchConnectionPointValueObject> rawPath, ConnectorComponentEntityBase component, bool isParallelMovement)
    {
        ArgumentNullException.ThrowIfNull(rawPath);
        ArgumentNullException.ThrowIfNull(component);

        var (intersection1, intersection2) = GetIntersections(component);
        // Falling back to the origins means two points are added even when an intersection is
        // null.
        var p1 = intersection1 ?? component.PrimaryConnector.Origin;
        var p2 = intersection2 ?? component.SecondaryConnector.Origin;
        var shape = component.Shape;

        if (isUpstream)
        {
            rawPath.Add(new StretchConnectionPointValueObject(shape, p2));
            rawPath.Add(new StretchConnectionPointValueObject(shape, p1));
        }
        else
        {
            rawPath.Add(new StretchConnectionPointValueObject(shape, p1));
            rawPath.Add(new StretchConnectionPointValueObject(shape, p2));
        }
    }

    /// <summary>
    /// The returned order is fixed as primary then secondary, whatever isUpstream is, and both
    /// points move by the full direction vector.
    /// </summary>
    public List<StretchConnectionPointValueObject> BuildBetweenPoints(ConnectorComponentEntityBase component, DirectionValueObject direction)
    {
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(direction);

        var (intersection1, intersection2) = GetIntersections(component);
        var p1 = intersection1 ?? component.PrimaryConnector.Origin;
        var p2 = intersection2 ?? component.SecondaryConnector.Origin;
        var shape = component.Shape;

        var movedP1 = new PositionValueObject(p1.X + direction.X, p1.Y + direction.Y, p1.Z + direction.Z);
        var movedP2 = new PositionValueObject(p2.X + direction.X, p2.Y + direction.Y, p2.Z + direction.Z);

        return [new StretchConnectionPointValueObject(shape, movedP1), new StretchConnectionPointValueObject(shape, movedP2)];
    }

    private static (PositionValueObject? Intersection1, PositionValueObject? Intersection2) GetIntersections(ConnectorComponentEntityBase component)
    {
        var position = component.Position;
        var primaryConnector = component.PrimaryConnector;
        var secondaryConnector = component.SecondaryConnector;

        var intersectionService = new LineIntersectionDomainService();

        // Unlike StretchHLVLUnitStrategy, each connector gets its own line here, built along that
        // connector's plane normal.
        var line = new LineValueObject(position, primaryConnector.PlaneNormal);
        var primaryLine = new LineValueObject(primaryConnector.Origin, primaryConnector.Direction);
        var intersection1 = intersectionService.GetIntersection(line, primaryLine);

        // The second line starts at the same position but follows the secondary plane normal, so
        // the two intersections need not lie on one line through Position.
        var createdLine = new LineValueObject(position, secondaryConnector.PlaneNormal);
        var secondaryLine = new LineValueObject(secondaryConnector.Origin, secondaryConnector.Direction);
        var intersection2 = intersectionService.GetIntersection(createdLine, secondaryLine);

        return (intersection1, intersection2);
    }
}
