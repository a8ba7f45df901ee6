/*
 * Geometry helpers for choosing a route direction and length. TryGetBackDirection gives the unit
 * vector back along the last drawn segment. ChooseAxisForPlane uses it to drop that back direction
 * while picking the candidate axis most aligned with a target plane's normal that also reaches the
 * plane going forward. BuildCandidates produces end points at a base length minus and plus an
 * offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent;
using static ObteRo.Utils.RevitApi;

namespace ObteRo.Models.Routing.RouteCreateServices
{
    class CreateRouteDirectionSlectService
    {

        public XYZ TryGetBackDirection(IList<XYZ> connectionPoints)
        {
            // Fewer than two points, or two coincident last points, give no back direction, and
            // null is returned.
            if (connectionPoints == null || connectionPoints.Count < 2)
                return null;

            XYZ last = connectionPoints[connectionPoints.Count - 1];
            XYZ prev = connectionPoints[connectionPoints.Count - 2];

            XYZ backDir = prev - last;
            if (backDir.GetLength() <= 1e-9)
                return null;

            return backDir.Normalize();
        }

        public XYZ ChooseAxisForPlane(
            XYZ[] allAxes,
            Plane plane,
            XYZ startPoint,
            bool allowFlip,
            XYZ excludeBackDir)
        {
            var candidates = new List<(XYZ axis, double alignment)>();

            foreach (XYZ ax in allAxes)
            {
                foreach (XYZ dir in allowFlip
                    ? new[] { ax.Normalize(), ax.Negate().Normalize() }
                    : new[] { ax.Normalize() })
                {
                    // Directions within about 2.6° of the back direction (dot above 0.999) are
                    // skipped so the route does not fold back on itself.
                    if (excludeBackDir != null &&
                        dir.DotProduct(excludeBackDir) > 0.999)
                        continue;

                    // Only directions whose ray from startPoint meets the plane in front of it are
                    // kept.
                    if (!IntersectForwardOnly(startPoint, dir, plane))
                        continue;

                    // The score is the absolute cosine between the direction and the plane normal,
                    // so 1 means the direction runs straight into the plane.
                    double align = Math.Abs(plane.Normal.DotProduct(dir));
                    candidates.Add((dir, align));
                }
            }

            // If no direction reaches the plane going forward, the forward test is dropped and the
            // best-aligned direction that is not the back direction is used. If even that yields
            // nothing, allAxes[0] is returned as it is.
            if (candidates.Count == 0)
            {
                XYZ relaxed =
                    allAxes
                        .SelectMany(ax => allowFlip
                            ? new[] { ax.Normalize(), ax.Negate().Normalize() }
                            : new[] { ax.Normalize() })
                        .Where(dir => excludeBackDir == null ||
                                      dir.DotProduct(excludeBackDir) <= 0.999)
                        .OrderByDescending(dir =>
                            Math.Abs(plane.Normal.DotProduct(dir)))
                        .FirstOrDefault();

                return (relaxed != null && !relaxed.IsZeroLength())
                    ? relaxed
                    : allAxes[0];
            }

            return candidates
                .OrderByDescending(c => c.alignment)
                .First().axis;

            bool IntersectForwardOnly(XYZ l, XYZ dir, Plane m)
            {
                double denom = m.Normal.DotProduct(dir);
                if (Math.Abs(denom) < 1e-9)
                    return false;

                // Ray–plane parameter t = n·(O−L)/(n·d). For example, normal (0,0,1) with origin
                // z=5, start z=2 and direction (0,0,1) gives t = 3, which counts as forward. A
                // direction of (0,0,−1) gives t = −3, which is rejected.
                double t =
                    m.Normal.DotProduct(m.Origin - l) / denom;

                return t > 1e-9;
            }
        }

        public List<(double distEpsSigned, XYZ pt)> BuildCandidates(
            XYZ start,
            XYZ dir,
            double temporaryLength,
            double offsetLength)
        {
            var list = new List<(double, XYZ)>();

            // For example, temporaryLength 10 and offsetLength 2 give candidates at 8 and 12 along
            // dir. With temporaryLength 1 the minus length is −1, so only the point at 3 is kept.
            double lenMinus = temporaryLength - offsetLength;
            double lenPlus = temporaryLength + offsetLength;

            if (lenMinus > 1e-9)
                list.Add((lenMinus, start + dir * lenMinus));

            if (lenPlus > 1e-9)
                list.Add((lenPlus, start + dir * lenPlus));

            // A zero offset makes both points the same, so the duplicate is removed and one
            // candidate is left.
            if (list.Count == 2 &&
                (list[0].Item2 - list[1].Item2).GetLength() < 1e-9)
            {
                list.RemoveAt(1);
            }

            return list;
        }
    }
}
