/*
 * Works out connector-based geometry for placing a support against a cable tray or MEP family
 * component. Connectors that pass ConnectorRepository.GetValidConnectors are sorted by distance
 * from a reference point. The nearest one with a non-vertical direction supplies either a
 * horizontal direction or its full Z and X axes. That direction then drives a projection of a
 * point onto the component's bottom and a rotation of the support about a vertical axis. Lookups
 * throw instead of returning null when no usable connector exists.
 */
using ObteRo.Infrastructure.Geometry;
using System.Linq;
using RevitConnector = Autodesk.Revit.DB.Connector;
using RevitConnectorManager = Autodesk.Revit.DB.ConnectorManager;
using RevitElementTransformUtils = Autodesk.Revit.DB.ElementTransformUtils;
using RevitElement = Autodesk.Revit.DB.Element;
using RevitFamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using RevitLine = Autodesk.Revit.DB.Line;
using RevitXYZ = Autodesk.Revit.DB.XYZ;

namespace ObteRo.Infrastructure.Support;

internal static class SupportOperationGeometryService
{
    public static RevitXYZ GetNearestConnectorDirection(RevitElement component, RevitXYZ point)
    {
        var orderedConnectors = GetValidConnectorsByDistance(component, point);
        // Vertical connectors are skipped in favor of the next nearest one, so the result can come
        // from a connector farther from the point.
        for (var index = 0; index < orderedConnectors.Count; index++)
        {
            var direction = TryGetHorizontalConnectorDirection(orderedConnectors[index]);
            if (direction is not null)
            {
                return direction;
            }
        }

        throw new InvalidOperationException("選択した構成部材の近傍コネクタ方向を判定できませんでした。");
    }

    /// <summary>
    /// Uses the same nearest-non-vertical choice as GetNearestConnectorDirection. The returned axes
    /// are the connector's full normalized BasisZ and BasisX, with Z left in, not flattened.
    /// </summary>
    public static (RevitXYZ ZAxis, RevitXYZ XAxis) GetNearestConnectorAxes(RevitElement component, RevitXYZ point)
    {
        var orderedConnectors = GetValidConnectorsByDistance(component, point);
        for (var index = 0; index < orderedConnectors.Count; index++)
        {
            var connector = orderedConnectors[index];
            if (TryGetHorizontalConnectorDirection(connector) is null)
            {
                continue;
            }

            var transform = connector.CoordinateSystem;
            var zAxis = transform.BasisZ;
            var xAxis = transform.BasisX;

            if (zAxis.GetLength() < 1e-9 || xAxis.GetLength() < 1e-9)
            {
                continue;
            }

            return (zAxis.Normalize(), xAxis.Normalize());
        }

        throw new InvalidOperationException("選択した構成部材の近傍コネクタ軸を判定できませんでした。");
    }

    public static RevitXYZ ProjectPointToComponentBottom(RevitElement component, RevitXYZ point, RevitXYZ connectorDirection)
    {
        // Passing null gives the model bounding box. With no box at all, the point comes back
        // unchanged, including its original Z.
        var bbox = component.get_BoundingBox(null);
        if (bbox is null)
        {
            return point;
        }

        // The point is projected onto the horizontal line through the box center along the
        // connector direction, then dropped to the box bottom. For example, with center (0,0,5),
        // direction (1,0,0) and point (3,2,7), the result is (3,0,Min.Z).
        var bboxCenter = (bbox.Min + bbox.Max) / 2;
        var horizontalNormal = GeometryHelper.ProjectToHorizontalPlane(connectorDirection);
        var projectedDistance = (point - bboxCenter).DotProduct(horizontalNormal);
        var projectedPoint = bboxCenter + horizontalNormal.Multiply(projectedDistance);

        return new RevitXYZ(projectedPoint.X, projectedPoint.Y, bbox.Min.Z);
    }

    public static void AlignSupportDirectionPerpendicularToConnector(
        Autodesk.Revit.DB.Document document,
        RevitFamilyInstance supportInstance,
        RevitXYZ connectorDirection,
        RevitXYZ rotationCenter,
        bool isReversed = false)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(supportInstance);

        var normalizedConnectorDirection = GeometryHelper.NormalizeToCanonicalDirection(
            GeometryHelper.ProjectToHorizontalPlane(connectorDirection));
        // The cross product turns the horizontal connector direction 90 degrees counterclockwise
        // in plan. A connector along (1,0,0) gives the target (0,1,0), and (0,-1,0) when reversed.
        var targetSupportPlanDirection = RevitXYZ.BasisZ.CrossProduct(normalizedConnectorDirection).Normalize();
        if (isReversed)
        {
            targetSupportPlanDirection = targetSupportPlanDirection.Negate();
        }

        var supportPlanDirection = GeometryHelper.GetHorizontalPrimaryDirection(supportInstance.GetTransform());
        // atan2 of the vertical part of the cross product and of the dot product gives a signed
        // angle in (-pi, pi]. A positive angle rotates counterclockwise about +Z, so the shorter
        // way round is always taken.
        var signedTheta = Math.Atan2(
            RevitXYZ.BasisZ.DotProduct(supportPlanDirection.CrossProduct(targetSupportPlanDirection)),
            supportPlanDirection.DotProduct(targetSupportPlanDirection));
        // A near-zero angle skips the rotation, so an already aligned support is not modified.
        if (Math.Abs(signedTheta) < 1e-6)
        {
            return;
        }

        // The axis is vertical through rotationCenter, so the support turns in plan and keeps its
        // height.
        var rotationAxis = RevitLine.CreateBound(rotationCenter, rotationCenter + RevitXYZ.BasisZ);
        RevitElementTransformUtils.RotateElement(document, supportInstance.Id, rotationAxis, signedTheta);
    }

    private static RevitXYZ? TryGetHorizontalConnectorDirection(RevitConnector connector)
    {
        // BasisZ is preferred, and BasisX is used only when BasisZ has zero length.
        var connectorTransform = connector.CoordinateSystem;
        var connectorDirection = connectorTransform.BasisZ;
        if (connectorDirection.GetLength() < 1e-9)
        {
            connectorDirection = connectorTransform.BasisX;
        }

        if (connectorDirection.GetLength() < 1e-9)
        {
            return null;
        }

        // The Z component is dropped and the rest renormalized. For example, (0.6,0,0.8) becomes
        // (1,0,0). A purely vertical connector yields null.
        var horizontalDirection = new RevitXYZ(connectorDirection.X, connectorDirection.Y, 0);
        if (horizontalDirection.GetLength() < 1e-9)
        {
            return null;
        }

        return horizontalDirection.Normalize();
    }

    private static IReadOnlyList<RevitConnector> GetValidConnectorsByDistance(RevitElement component, RevitXYZ point)
    {
        var manager = GetConnectorManager(component)
                      ?? throw new InvalidOperationException("選択した構成部材からコネクタを取得できませんでした。");

        var validConnectors = new List<RevitConnector>();
        // Sorting ascends by distance from the reference point, so index 0 is the closest valid
        // connector. Ties keep the input order.
        validConnectors.AddRange(
            ObteRo.Infrastructure.Connector.ConnectorRepository.GetValidConnectors(manager.Connectors.Cast<RevitConnector>())
            .OrderBy(connector => connector.Origin.DistanceTo(point)));

        if (validConnectors.Count == 0)
        {
            throw new InvalidOperationException("選択した構成部材に有効コネクタが存在しません。");
        }

        return validConnectors;
    }

    /// <summary>
    /// Only cable trays and family instances with an MEP model provide connectors. Any other
    /// element returns null, and the caller then throws.
    /// </summary>
    private static RevitConnectorManager? GetConnectorManager(RevitElement element)
    {
        if (element is Autodesk.Revit.DB.Electrical.CableTray cableTray && cableTray.ConnectorManager is not null)
        {
            return cableTray.ConnectorManager;
        }

        if (element is RevitFamilyInstance familyInstance
            && familyInstance.MEPModel?.ConnectorManager is not null)
        {
            return familyInstance.MEPModel.ConnectorManager;
        }

        return null;
    }
}
