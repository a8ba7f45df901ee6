/*
 * Reads and snaps direction vectors against the three axes of a connector's coordinate system.
 * GetConnectorAxesXYZ normalizes a connector's basis vectors, and the Latest variant does this for
 * the secondary connector of the last entry in a ConnectorFactory. The two snapping methods
 * compare a direction with all six signed axes by dot product. They differ on a weak match:
 * SnapDirectionToPrincipalAxes returns null, while SnapDirToAxes returns the normalized input.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent;

namespace ObteRo.Models.Routing.RouteCreateServices
{
    class ConnectorAxisService
    {
        /// <summary>
        /// コネクタの座標軸を正規化して返す
        /// </summary>
        public XYZ[] GetConnectorAxesXYZ(Connector connector)
        {
            Transform trans = connector.CoordinateSystem;
            XYZ bx = trans.BasisX.Normalize();
            XYZ by = trans.BasisY.Normalize();
            XYZ bz = trans.BasisZ.Normalize();

            return new XYZ[] { bx, by, bz };
        }

        /// <summary>
        /// Uses the secondary connector of the last entry in the factory's list, so the factory
        /// must already hold at least one connector.
        /// </summary>
        public XYZ[] GetConnectorAxesXYZFromLatest(ConnectorFactory connectorFactory)
        {
            var connectors = connectorFactory.Connectors;
            var latest = connectors[connectors.Count - 1].SecondaryConnector;

            return GetConnectorAxesXYZ(latest);
        }

        public XYZ SnapDirectionToPrincipalAxes(
            XYZ dir,
            XYZ basisX,
            XYZ basisY,
            XYZ basisZ,
            double tol)
        {
            // A near-zero direction has no usable orientation, so the caller gets null rather than
            // a snapped axis.
            if (dir.GetLength() <= 1e-9)
                return null;

            XYZ[] axes =
            {
                basisX.Normalize(),
                basisY.Normalize(),
                basisZ.Normalize(),
                basisX.Negate().Normalize(),
                basisY.Negate().Normalize(),
                basisZ.Negate().Normalize()
            };

            XYZ ndir = dir.Normalize();

            XYZ best = XYZ.Zero;
            // The search starts at tol, so an axis wins only if its dot product is strictly above
            // tol. For example, with tol 0.9 and a direction 30° off X (cos ≈ 0.866), nothing
            // qualifies and null is returned.
            double bestDot = tol;

            foreach (XYZ a in axes)
            {
                double d = ndir.DotProduct(a);
                if (d > bestDot)
                {
                    bestDot = d;
                    best = a;
                }
            }

            // XYZ.Zero marks that no axis passed the threshold.
            return best.Equals(XYZ.Zero) ? null : best;
        }

        public XYZ SnapDirToAxes(XYZ direction, Transform trans, double tol = 0.95)
        {
            // A zero-length direction is returned as it is, not normalized, because normalizing it
            // has no meaning.
            if (direction.IsZeroLength())
                return direction;

            XYZ normalizedDir = direction.Normalize();

            XYZ[] axes =
            {
            trans.BasisX.Normalize(),
            trans.BasisY.Normalize(),
            trans.BasisZ.Normalize(),
            trans.BasisX.Negate().Normalize(),
            trans.BasisY.Negate().Normalize(),
            trans.BasisZ.Negate().Normalize()
             };

            // The first axis is taken as a baseline, so some axis always becomes the best match,
            // unlike the threshold-seeded search above.
            XYZ snapped = axes[0];
            double maxDot = normalizedDir.DotProduct(snapped);

            for (int i = 1; i < axes.Length; i++)
            {
                double dot = normalizedDir.DotProduct(axes[i]);
                if (dot > maxDot)
                {
                    maxDot = dot;
                    snapped = axes[i];
                }
            }

            // 類似度が tol 未満なら normalizedDir をそのまま返す
            return maxDot >= tol ? snapped : normalizedDir;
        }

    }
}
