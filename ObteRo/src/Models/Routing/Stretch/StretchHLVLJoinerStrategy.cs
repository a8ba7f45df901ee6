/*
 * Strategy for the HL and VL types that uses the family instance's location point directly. It
 * produces one path point as is and one between point moved by the given direction.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent;
using static ObteRo.Models.StructuralComponent.ConnectorBase;
using System.Collections.Generic;

namespace ObteRo.Models.Routing.Stretch
{
    internal class StretchHLVLJoinerStrategy : IStretchStrategy
    {
        public void BuildRawPoints(List<(ConnectorBaseType type, XYZ point)> rawPath, ConnectorBase connectorBase, bool isParallelMovement)
        {
            // The cast throws unless Location is a LocationPoint. One entry is appended whether or
            // not isParallelMovement is set.
            var point = ((LocationPoint)connectorBase.FamilyInstance.Location).Point;
            var type = connectorBase.GetConnectorType();
            rawPath.Add((type, point));
        }
        public List<(ConnectorBaseType type, XYZ point)> BuildBetweenPoints(ConnectorBase connectorBase, XYZ direction)
        {
            // Example: location (5,0,0) with direction (0,0,2) gives the single point (5,0,2).
            var point = ((LocationPoint)connectorBase.FamilyInstance.Location).Point;
            return new List<(ConnectorBaseType type, XYZ point)>(1)
            {
                (connectorBase.GetConnectorType(), point + direction)
            };
        }
    }
}
