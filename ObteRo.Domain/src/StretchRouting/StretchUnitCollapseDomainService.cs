/*
 * Decides whether the centre portion of an HZU or VZU component is short enough to collapse.
 * GetCenterLength intersects, for each connector, a line through the given position along a
 * shape-dependent direction with that connector's own axis line, and then measures the distance
 * between the two intersection points. If either intersection cannot be formed, it falls back to
 * the distance between the two connector origins. IsCollapsible compares that length with the
 * millimetre threshold converted to feet.
 */
using ObteRo.Domain.Connector;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.StretchRouting;

/// <summary>
/// アングル部材の接続点中心部の長さを求め、
/// 設定された閾値（mm）以下なら折り畳み可能と判定するドメインサービス。
/// </summary>
public static class StretchUnitCollapseDomainService
{
    public const double DefaultThresholdMm = 100d;

    /// <summary>折れ線の中心部が閾値以内かどうかを判定する。</summary>
    public static bool IsCollapsible(
        ComponentShape shape,
        PositionValueObject position,
        ConnectorEntity primaryConnector,
        ConnectorEntity secondaryConnector,
        double thresholdMm = DefaultThresholdMm)
    {
        // Any other shape returns false before the null checks in GetCenterLength run.
        if (shape != ComponentShape.HZU && shape != ComponentShape.VZU)
        {
            return false;
        }

        double thresholdFt = thresholdMm / UnitConstants.MmPerFt;
        // The comparison is inclusive, so a length exactly equal to the threshold counts as
        // collapsible.
        return GetCenterLength(shape, position, primaryConnector, secondaryConnector) <= thresholdFt;
    }

    public static double GetCenterLength(
        ComponentShape shape,
        PositionValueObject position,
        ConnectorEntity primaryConnector,
        ConnectorEntity secondaryConnector)
    {
        ArgumentNullException.ThrowIfNull(position);
        ArgumentNullException.ThrowIfNull(primaryConnector);
        ArgumentNullException.ThrowIfNull(secondaryConnector);

        StretchConnectorIntersectionPointsValueObject? intersection = TryGetIntersectionPoints(
            shape,
            position,
            primaryConnector,
            secondaryConnector);

        if (intersection is null)
        {
            // Falls back to the straight distance between the connector origins when no
            // intersection pair exists.
            return primaryConnector.Origin.DistanceTo(secondaryConnector.Origin);
        }

        return intersection.PrimaryPoint.DistanceTo(intersection.SecondaryPoint);
    }

    private static StretchConnectorIntersectionPointsValueObject? TryGetIntersectionPoints(
        ComponentShape shape,
        PositionValueObject position,
        ConnectorEntity primaryConnector,
        ConnectorEntity secondaryConnector)
    {
        DirectionValueObject primaryPlanarDirection;
        DirectionValueObject secondaryPlanarDirection;

        // For HZU, the plane normal itself is the direction of the line drawn from position.
        if (shape == ComponentShape.HZU)
        {
            primaryPlanarDirection = primaryConnector.PlaneNormal;
            secondaryPlanarDirection = secondaryConnector.PlaneNormal;
        }
        else if (shape == ComponentShape.VZU)
        {
            // 垂直アングルでは背面法線それ自体は直線部材の軸方向になり得るため、投影先ベクトルへ変換する。
            primaryPlanarDirection = primaryConnector.Direction.CrossProduct(primaryConnector.PlaneNormal);
            secondaryPlanarDirection = secondaryConnector.Direction.CrossProduct(secondaryConnector.PlaneNormal);
        }
        else
        {
            return null;
        }

        // A zero vector, such as a cross product of parallel vectors, cannot define a line.
        if (primaryPlanarDirection.IsZero() || secondaryPlanarDirection.IsZero())
        {
            return null;
        }

        LineIntersectionDomainService intersectionService = new();
        // Each line starts at the shared position and meets that connector's line through its
        // origin along its direction.
        PositionValueObject? primaryPoint = intersectionService.GetIntersection(
            new LineValueObject(position, primaryPlanarDirection),
            new LineValueObject(primaryConnector.Origin, primaryConnector.Direction));
        PositionValueObject? secondaryPoint = intersectionService.GetIntersection(
            new LineValueObject(position, secondaryPlanarDirection),
            new LineValueObject(secondaryConnector.Origin, secondaryConnector.Direction));

        // If either pair of lines has no intersection, GetCenterLength uses its origin-distance
        // fallback.
        if (primaryPoint is null || secondaryPoint is null)
        {
            return null;
        }

        return new StretchConnectorIntersectionPointsValueObject(primaryPoint, secondaryPoint);
    }
}
