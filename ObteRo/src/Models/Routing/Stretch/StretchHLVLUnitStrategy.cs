/*
 * Unit strategy for the HLVLL and HLVLR types. Both intersection points are found from the
 * instance location along one shared direction, the BasisX of whichever connector GetHLConnector
 * picks.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.Geometry;
using static ObteRo.Models.StructuralComponent.ConnectorBase;

namespace ObteRo.Models.Routing.Stretch
{
    internal class StretchHLVLUnitStrategy : StretchUnitStrategyBase
    {
        public StretchHLVLUnitStrategy(bool isUpstream) : base(isUpstream) { }
        protected override (XYZ? first, XYZ? second) GetIntersections(XYZ instanceLocation, Connector primaryConnector, Connector secondaryConnector)
        {
            // Both GetLineIntersection calls pass the same start point and direction. They differ
            // only in which connector's origin and BasisZ they are paired with.
            var connector = GetHLConnector(primaryConnector, secondaryConnector);
            XYZ direction = connector.CoordinateSystem.BasisX;
            XYZ primary = GeometryUtils.GetLineIntersection(instanceLocation, direction, primaryConnector.Origin, primaryConnector.CoordinateSystem.BasisZ);
            XYZ secondary = GeometryUtils.GetLineIntersection(instanceLocation, direction, secondaryConnector.Origin, secondaryConnector.CoordinateSystem.BasisZ);
            return (primary, secondary);
        }
        public Connector GetHLConnector(Connector primaryConnector, Connector secondaryConnector)
        {
            XYZ to1 = primaryConnector.CoordinateSystem.BasisX.Normalize();
            XYZ to2 = secondaryConnector.CoordinateSystem.BasisY.Normalize();

            // Compares the normalized BasisX of the primary connector with the normalized BasisY
            // of the secondary. When IsParallelTo holds at tolerance 1e-09 the primary connector
            // is returned, otherwise the secondary.
            if (to1.IsParallelTo(to2, 1e-09))
            {
                return primaryConnector;
            }
            return secondaryConnector;
        }
    }
}
