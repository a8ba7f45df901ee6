/*
 * Unit strategy for the HZ type. Each intersection point starts at the instance location and
 * follows that connector's own BasisX, paired with the connector's origin and BasisZ.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.Geometry;
using static ObteRo.Models.StructuralComponent.ConnectorBase;

namespace ObteRo.Models.Routing.Stretch
{
    internal class StretchHZStrategy : StretchUnitStrategyBase
    {
        public StretchHZStrategy(bool isUpstream) : base(isUpstream) { }
        protected override (XYZ? first, XYZ? second) GetIntersections(XYZ instanceLocation, Connector primaryConnector, Connector secondaryConnector)
        {
            // Unlike the HLVL unit strategy, the direction here differs per connector. The VZ
            // strategy follows the same pattern with BasisY.
            XYZ primary = GeometryUtils.GetLineIntersection(instanceLocation, primaryConnector.CoordinateSystem.BasisX, primaryConnector.Origin, primaryConnector.CoordinateSystem.BasisZ);
            XYZ secondary = GeometryUtils.GetLineIntersection(instanceLocation, secondaryConnector.CoordinateSystem.BasisX, secondaryConnector.Origin, secondaryConnector.CoordinateSystem.BasisZ);
            return (primary, secondary);
        }
    }
}
