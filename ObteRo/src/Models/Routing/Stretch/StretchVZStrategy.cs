/*
 * Unit strategy for the VZ type. Each intersection point starts at the instance location and
 * follows that connector's own BasisY, paired with the connector's origin and BasisZ.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.Geometry;
using static ObteRo.Models.StructuralComponent.ConnectorBase;

namespace ObteRo.Models.Routing.Stretch
{
    internal class StretchVZStrategy : StretchUnitStrategyBase
    {
        public StretchVZStrategy(bool isUpstream) : base(isUpstream) { }
        protected override (XYZ? first, XYZ? second) GetIntersections(XYZ instanceLocation, Connector primaryConnector, Connector secondaryConnector)
        {
            // The first point comes from the primary connector and the second from the secondary.
            // The base class uses them as the intercept and the start-or-end point.
            XYZ primary = GeometryUtils.GetLineIntersection(instanceLocation, primaryConnector.CoordinateSystem.BasisY, primaryConnector.Origin, primaryConnector.CoordinateSystem.BasisZ);
            XYZ secondary = GeometryUtils.GetLineIntersection(instanceLocation, secondaryConnector.CoordinateSystem.BasisY, secondaryConnector.Origin, secondaryConnector.CoordinateSystem.BasisZ);
            return (primary, secondary);
        }
    }
}
