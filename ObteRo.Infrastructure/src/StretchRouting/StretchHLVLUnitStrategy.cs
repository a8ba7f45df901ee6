/*
 * Turns a two-connector unit component into two path points by intersecting one line through its
 * position with each connector's axis. The line follows the plane normal of the connector that
 * GetHLConnector picks, and a null intersection falls back to that connector's origin.
 * BuildRawPoints appends the pair in an order set by the constructor flag, while
 * BuildBetweenPoints returns it shifted by the direction.
 */
using System;
using System.Collections.Generic;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StretchRouting;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Infrastructure.StretchRouting;

/// <summary>
/// Upstream(연결 대상 방향) 또는 Downstream(연결되는 방향)에 따라
/// 교점과 Origin의 순서가 달라진다.
/// </summary>
public class StretchHLVLUnitStrategy(bool isUpstream) : IStretchConnectionPointStrategy
{
    /// <summary>
    /// For primary point P and secondary point S, the list gains S then P when isUpstream is true,
    /// and P then S otherwise.
    /// </summary>
    public void BuildRawPoints(List<StretchConnectionPointValueObject> rawPath, ConnectorComponentEntityBase component, bool isParallelMovement)
    {
        ArgumentNullException.ThrowIfNull(rawPath);
        ArgumentNullException.ThrowIfNull(component);

        var (intersection1, intersection2) = GetIntersections(component);
        // A null intersection is replaced by the matching connector's origin, so two points are
        // added in every case.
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
    /// Here the order ignores isUpstream and is always primary then secondary.
    /// </summary>
    public List<StretchConnectionPointValueObject> BuildBetweenPoints(ConnectorComponentEntityBase component, DirectionValueObject direction)
    {
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(direction);

        var (intersection1, intersection2) = GetIntersections(component);
        var p1 = intersection1 ?? component.PrimaryConnector.Origin;
        var p2 = intersection2 ?? component.SecondaryConnector.Origin;
        var shape = component.Shape;

        // With p1 (0, 0, 0), p2 (4, 0, 0) and direction (0, 2, 0), the returned points are (0, 2,
        // 0) and (4, 2, 0).
        var movedP1 = new PositionValueObject(p1.X + direction.X, p1.Y + direction.Y, p1.Z + direction.Z);
        var movedP2 = new PositionValueObject(p2.X + direction.X, p2.Y + direction.Y, p2.Z + direction.Z);

        return [new StretchConnectionPointValueObject(shape, movedP1), new StretchConnectionPointValueObject(shape, movedP2)];
    }

    private static (PositionValueObject? Intersection1, PositionValueObject? Intersection2) GetIntersections(ConnectorComponentEntityBase component)
    {
        var position = component.Position;
        var primaryConnector = component.PrimaryConnector;
        var secondaryConnector = component.SecondaryConnector;
        // The same line through Position, along the chosen connector's plane normal, is
        // intersected with both connector axes.
        var hlConnector = GetHLConnector(primaryConnector, secondaryConnector);

        var planeNormal = hlConnector.PlaneNormal;
        var intersectionService = new LineIntersectionDomainService();
        var line = new LineValueObject(position, planeNormal);
        var primaryLine = new LineValueObject(primaryConnector.Origin, primaryConnector.Direction);
        var intersection1 = intersectionService.GetIntersection(line, primaryLine);

        var secondaryLine = new LineValueObject(secondaryConnector.Origin, secondaryConnector.Direction);
        var intersection2 = intersectionService.GetIntersection(line, secondaryLine);

        return (intersection1, intersection2);
    }

    private static ConnectorEntity GetHLConnector(ConnectorEntity primaryConnector, ConnectorEntity secondaryConnector)
    {
        var primaryPlaneNormal = primaryConnector.PlaneNormal;
        // The secondary connector is judged by the cross product of its direction and plane
        // normal, a vector perpendicular to both, and not by its own plane normal.
        var secondaryPlaneNormal = secondaryConnector.Direction.CrossProduct(secondaryConnector.PlaneNormal);

        // Parallel vectors select the primary connector, and any other result selects the
        // secondary one.
        return primaryPlaneNormal.IsParallelTo(secondaryPlaneNormal) ? primaryConnector : secondaryConnector;
    }
}
