/*
 * Builds the axis-resolution callbacks that RotateCommandExecutor calls for each picked element.
 * The connector variants take the picked element's connector nearest the click and build an
 * unbound axis through its origin along its Z basis. The world-axis variants pass through the
 * element's center along a fixed direction. Instead of throwing, a failure returns a null axis
 * with a message, which the executor shows before asking for another pick.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ObteRo.SelectFilter;
using ObteRo.Utils;

namespace ObteRo.Commands;

internal static class RotateCommandAxisResolvers
{
    public static RotationAxisResolution ResolveConnectorAxis(BD bd, Element elem, XYZ pickedPoint)
    {
        ConnectorManager? connectorManager = bd.BD_get_connectormanager(elem);
        if (connectorManager is null)
        {
            return new RotationAxisResolution(null, "選択した部材はコネクタを持つ部材ではありません。別の部材を選択してください。");
        }

        Connector? connector = bd.BD_get_nearestconnector(connectorManager.Connectors, pickedPoint);
        if (connector is null)
        {
            return new RotationAxisResolution(null, "回転の基準にするコネクタが見つかりませんでした。別の部材を選択してください。");
        }

        return new RotationAxisResolution(
            Line.CreateUnbound(connector.Origin, connector.CoordinateSystem.BasisZ),
            null);
    }

    /// <summary>
    /// Unlike ResolveConnectorAxis, this also decides which elements turn. A 90° turn is refused
    /// when the connector is already connected. Any other angle kind returns the IDs from
    /// CollectConnectedElementIdsExcludingConnector, and the executor rotates exactly that set.
    /// </summary>
    public static RotationAxisResolution ResolveConnectorAxisWithElements(
        BD bd,
        Element elem,
        XYZ pickedPoint,
        RotateAngleKind angleKind)
    {
        ConnectorManager? connectorManager = bd.BD_get_connectormanager(elem);
        if (connectorManager is null)
        {
            return new RotationAxisResolution(null, "選択した部材はコネクタを持つ部材ではありません。別の部材を選択してください。");
        }

        Connector? connector = bd.BD_get_nearestconnector(connectorManager.Connectors, pickedPoint);
        if (connector is null)
        {
            return new RotationAxisResolution(null, "回転の基準にするコネクタが見つかりませんでした。別の部材を選択してください。");
        }

        Line axis = Line.CreateUnbound(connector.Origin, connector.CoordinateSystem.BasisZ);

        if (angleKind == RotateAngleKind.Deg90)
        {
            if (connector.IsConnected)
            {
                return new RotationAxisResolution(
                    null,
                    "接続済みのコネクタを起点とした回転は形状が崩れるため、90°回転はできません。フリーのコネクタに近い位置を選択してください。");
            }

            // A free connector at 90° returns no ElementIds, so the executor falls back to
            // CollectConnectedElementIds for the picked element.
            return new RotationAxisResolution(axis, null);
        }

        // 180°回転では連結部材ネットワークを一括回転する。
        ICollection<ElementId> elementIds = ConnectedElementNetworkCollector.CollectConnectedElementIdsExcludingConnector(bd, elem, connector);
        return new RotationAxisResolution(axis, null, elementIds);
    }

    /// <summary>
    /// The discards ignore the BD and the picked point; only the element's rotation center is used.
    /// </summary>
    public static RotateCommandExecutor.ResolveAxis CreateWorldAxisResolver(XYZ worldDirection) =>
        (BD _, Element elem, XYZ _) => new RotationAxisResolution(
            Line.CreateUnbound(RotateCommandGeometry.GetRotationCenter(elem), worldDirection),
            null);

    public static RotateCommandExecutor.ResolveAxis CreateWorldAxisResolver(RotateAxisKind axisKind)
    {
        // Any value other than X, Y or Z falls back to the X direction.
        XYZ direction = axisKind switch
        {
            RotateAxisKind.X => new XYZ(1, 0, 0),
            RotateAxisKind.Y => new XYZ(0, 1, 0),
            RotateAxisKind.Z => new XYZ(0, 0, 1),
            _ => new XYZ(1, 0, 0)
        };
        return CreateWorldAxisResolver(direction);
    }
}
