/*
 * Strategy that StretchStrategyFactory returns for TERMINAL and OTHER types. It adds the element's
 * location point to the path unchanged and produces no shifted between points.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent;
using static ObteRo.Models.StructuralComponent.ConnectorBase;
using System.Collections.Generic;

namespace ObteRo.Models.Routing.Stretch
{
    internal class StretchFixedStrategy : IStretchStrategy
    {
        public void BuildRawPoints(List<(ConnectorBaseType type, XYZ point)> rawPath, ConnectorBase connectorBase, bool isParallelMovement)
        {
            // The direct cast throws unless the family instance's Location is a LocationPoint.
            // Exactly one entry is appended whatever isParallelMovement is.
            var point = ((LocationPoint)connectorBase.FamilyInstance.Location).Point;
            rawPath.Add((connectorBase.GetConnectorType(), point));
        }

        public List<(ConnectorBaseType type, XYZ point)> BuildBetweenPoints(ConnectorBase connectorBase, XYZ direction)
        {
            // 固定タイプなので中間点は不要だが、インターフェース通りリストを返す
            return new List<(ConnectorBaseType type, XYZ point)>();
        }
    }
}
