/*
 * Template for strategies that turn one connector base into two path points. Subclasses supply
 * GetIntersections from the instance's LocationPoint and its primary and secondary Revit
 * connectors, and this base orders or shifts the pair. BuildRawPoints appends the pair in an order
 * set by the upstream flag. BuildBetweenPoints returns both points moved by the same direction.
 * When either point is null, nothing is appended and an empty list is returned.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent;
using static ObteRo.Models.StructuralComponent.ConnectorBase;
using System.Collections.Generic;

namespace ObteRo.Models.Routing.Stretch
{
    internal abstract class StretchUnitStrategyBase : IStretchStrategy
    {
        /// <summary>
        /// Set once at construction. Only BuildRawPoints reads it, to choose the order of the two
        /// appended points.
        /// </summary>
        private readonly bool _isUpstream;

        protected StretchUnitStrategyBase(bool isUpstream)
        {
            _isUpstream = isUpstream;
        }

        /// <summary>
        /// 子クラスで 2点（交点）を算出させる
        /// </summary>
        protected abstract (XYZ? first, XYZ? second) GetIntersections(XYZ instanceLocation, Connector primaryConnector, Connector secondaryConnector);

        public void BuildRawPoints(List<(ConnectorBaseType type, XYZ point)> rawPath, ConnectorBase connectorBase, bool isParallelMovement)
        {
            var point = ((LocationPoint)connectorBase.FamilyInstance.Location).Point;
            var type = connectorBase.GetConnectorType();

            var (first, second) = GetIntersections(point, connectorBase.PrimaryConnector, connectorBase.SecondaryConnector);
            XYZ? intercept = first;
            XYZ? startOrEnd = second;
            // If either point is missing the path is left unchanged for this connector base.
            if (intercept == null || startOrEnd == null)
            {
                return;
            }

            // Upstream appends second then first, and downstream appends first then second. The
            // intercept therefore comes last on the upstream side and first on the downstream
            // side.
            if (_isUpstream)
            {
                rawPath.Add((type, startOrEnd));
                rawPath.Add((type, intercept));
            }
            else
            {
                rawPath.Add((type, intercept));
                rawPath.Add((type, startOrEnd));
            }
        }

        public List<(ConnectorBaseType type, XYZ point)> BuildBetweenPoints(ConnectorBase connectorBase, XYZ direction)
        {
            var point = ((LocationPoint)connectorBase.FamilyInstance.Location).Point;

            var (first, second) = GetIntersections(point, connectorBase.PrimaryConnector, connectorBase.SecondaryConnector);
            if (first == null || second == null)
            {
                return new List<(ConnectorBaseType type, XYZ point)>();
            }
            XYZ intercept = first;
            XYZ startOrEnd = second;

            // The order here is first then second whatever the upstream flag is, and both points
            // are shifted by the same vector. Example: direction (0,0,1) moves (1,0,0) and (1,2,0)
            // to (1,0,1) and (1,2,1).
            return new List<(ConnectorBaseType type, XYZ point)>(2)
            {
                (connectorBase.GetConnectorType(), intercept + direction),
                (connectorBase.GetConnectorType(), startOrEnd + direction)
            };
        }
    }
}
