/*
 * Strategy for the PJ type built on the family instance's location point. BuildRawPoints adds it
 * once or twice depending on the mode and on what the list already holds. BuildBetweenPoints
 * returns it moved by the direction.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent;
using static ObteRo.Models.StructuralComponent.ConnectorBase;
using System.Collections.Generic;

namespace ObteRo.Models.Routing.Stretch
{
    internal class StretchPJStrategy : IStretchStrategy
    {
        public void BuildRawPoints(List<(ConnectorBaseType type, XYZ point)> rawPath, ConnectorBase connectorBase, bool isParallelMovement)
        {
            var point = ((LocationPoint)connectorBase.FamilyInstance.Location).Point;
            var type = connectorBase.GetConnectorType();

            // In parallel movement exactly one entry is appended on every call.
            if (isParallelMovement)
            {
                rawPath.Add((type, point));
            }
            else
            {
                // Outside parallel movement, a PJ that starts an empty path is added twice, so the
                // list begins with two equal points, and later calls append one. Example: an empty
                // list and point p give [p, p], and a list of three entries grows to four.
                if (rawPath.Count == 0)
                {
                    rawPath.Add((type, point));
                    rawPath.Add((type, point));
                }
                else
                {
                    rawPath.Add((type, point));
                }
            }
        }

        public List<(ConnectorBaseType type, XYZ point)> BuildBetweenPoints(ConnectorBase connectorBase, XYZ direction)
        {
            // Returns a single point, the location plus the direction.
            var point = ((LocationPoint)connectorBase.FamilyInstance.Location).Point;
            return new List<(ConnectorBaseType type, XYZ point)>(1)
            {
                (connectorBase.GetConnectorType(), point + direction)
            };
        }
    }
}
