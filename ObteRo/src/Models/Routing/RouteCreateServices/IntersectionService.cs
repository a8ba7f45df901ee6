/*
 * Intersects a ray with a plane using t = n·(origin − start) / n·dir, accepting only hits strictly
 * ahead of the start. One method returns the hit point and flags a parallel ray; the other returns
 * t itself as a route length.
 */
using System;
using Autodesk.Revit.DB;

namespace ObteRo.Models.Routing.RouteCreateServices
{
    internal class IntersectionService
    {
        public bool IntersectLinePlaneForward(XYZ startPoint, XYZ selectDirPoint, Plane plane, out XYZ hit, out bool isParallel)
        {
            hit = XYZ.Zero;
            isParallel = false;
            if (plane == null || startPoint == null || selectDirPoint == null)
            {
                return false;
            }
            double denominator = plane.Normal.DotProduct(selectDirPoint);
            if (Math.Abs(denominator) < 1e-9)
            {
                isParallel = true;
                return false;
            }
            // Example: start (0,0,0), direction (1,0,0) and plane normal (1,0,0) through (5,0,0)
            // give denominator 1, parameter 5 and hit (5,0,0); a plane at x = −5 gives −5 and is
            // rejected.
            double parameter = plane.Normal.DotProduct(plane.Origin - startPoint) / denominator;
            if (parameter < 1e-9)
            {
                return false;
            }
            hit = startPoint + parameter * selectDirPoint;
            return true;
        }

        public bool TryDistanceToPlaneAlong(XYZ start, XYZ dir, Plane plane, out double routeLength)
        {
            routeLength = 0;
            if (plane == null || start == null || dir == null)
            {
                return false;
            }

            double denominator = plane.Normal.DotProduct(dir);
            if (Math.Abs(denominator) < 1e-9)
            {
                return false;
            }

            double parameter = plane.Normal.DotProduct(plane.Origin - start) / denominator;
            if (parameter <= 1e-9)
            {
                return false;
            }

            // t equals a distance only when dir has unit length.
            routeLength = parameter;
            return true;
        }
    }
}
