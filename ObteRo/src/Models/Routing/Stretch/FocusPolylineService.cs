/*
 * Narrows a moved route to the part of it that actually changed. Vertices of the moved and
 * baseline paths are compared pairwise to find the first and last displaced ones. That span is
 * then widened outward along the moved path until a bend is met on each side. The returned vertex
 * run therefore starts and ends on legs that bracket the change. Both thresholds come from the
 * shared StretchParameters.
 */
#nullable disable
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Models.Routing.Stretch
{
    /// <summary>
    /// 移動前後の経路点群(baseline vs moved)から、
    /// 「フォーカスポリライン (focusPolyline)」と呼ばれるコリドーの
    /// 中心線となる 3D 折れ線を組み立てるサービスです。
    /// </summary>
    internal class FocusPolylineService
    {
        private readonly StretchParameters _parameters;

        public FocusPolylineService(StretchParameters param)
        {
            _parameters = param;
        }

        /// <summary>
        /// 移動で変化した範囲を前後の折れ点まで広げて、フォーカスコリドーの折れ線頂点列を返す。
        /// </summary>
        public List<XYZ> BuildFocusPolylineFromDelta(
            IList<XYZ> movedPath,
            IList<XYZ> baselinePath)
        {
            // Paths under two points cannot form a segment, so the moved path is returned as a
            // copy, or an empty list when it is null.
            if (movedPath == null || baselinePath == null
                || movedPath.Count < 2 || baselinePath.Count < 2)
            {
                return movedPath?.ToList() ?? new List<XYZ>();
            }

            // Only indices present in both paths are compared; extra vertices in the longer path
            // are never tested for movement.
            int n = Math.Min(movedPath.Count, baselinePath.Count);

            // 先頭から最初に「移動で動いた点」を探す
            // / Start scanning from the first vertex where movement is detected (array index)
            int firstChanged = 0;
            // If no vertex moved, firstChanged ends at n and lastChanged at -1, which the check
            // below turns into a full copy of the moved path.
            for (; firstChanged < n; firstChanged++)
            {
                if (movedPath[firstChanged].DistanceTo(baselinePath[firstChanged]) >= _parameters.DeltaChangedTolFt)
                    break;
            }

            // 末尾から最後に「移動で動いた点」を探す
            // / Start scanning from the last vertex where movement is detected (array index)
            int lastChanged = n - 1;
            for (; lastChanged >= 0; lastChanged--)
            {
                if (movedPath[lastChanged].DistanceTo(baselinePath[lastChanged]) >= _parameters.DeltaChangedTolFt)
                    break;
            }

            // This is also true when exactly one vertex moved, so a single displaced point yields
            // the whole moved path rather than a narrowed span.
            if (lastChanged <= firstChanged)
            {
                return new List<XYZ>(movedPath);
            }

            // Clamps any index into the moved path's range, so the neighbour lookups in the kink
            // tests never go out of bounds.
            XYZ PointAtClamped(int z) =>
                movedPath[Math.Max(0, Math.Min(movedPath.Count - 1, z))];

            // 上流側で最初に折れる点までさかのぼる
            // / Walk back upstream to the nearest kink
            int cutStart = Math.Max(1, firstChanged);
            // A vertex is a kink when the absolute cosine between its incoming and outgoing
            // directions drops below ColinearCosTol; because of Math.Abs, a straight reversal
            // still counts as colinear. The walk stops at index 1 at the lowest.
            for (; cutStart > 1; cutStart--)
            {
                var a = (PointAtClamped(cutStart) - PointAtClamped(cutStart - 1)).Normalize();
                var b = (PointAtClamped(cutStart + 1) - PointAtClamped(cutStart)).Normalize();
                if (Math.Abs(a.DotProduct(b)) < _parameters.ColinearCosTol)
                    break;
            }
            // f keeps the vertex before the kink, so the focus polyline begins with the whole leg
            // leading into the bend.
            int f = Math.Max(0, cutStart - 1);

            // 下流側で最初に折れる点まで進む
            // / Walk forward downstream to the nearest kink
            int cutEnd = Math.Min(movedPath.Count - 2, lastChanged);
            for (; cutEnd < movedPath.Count - 2; cutEnd++)
            {
                var a = (PointAtClamped(cutEnd) - PointAtClamped(cutEnd - 1)).Normalize();
                var b = (PointAtClamped(cutEnd + 1) - PointAtClamped(cutEnd)).Normalize();
                if (Math.Abs(a.DotProduct(b)) < _parameters.ColinearCosTol)
                    break;
            }
            // Example: 7 vertices with the first change at 2 and the last at 3; if vertex 2 is a
            // kink and the next kink after 3 is at 4, f = 1 and l = 5, so vertices 1 to 5 are
            // returned.
            int l = Math.Min(movedPath.Count - 1, cutEnd + 1);

            var focusCorridor = new List<XYZ>(l - f + 1);
            for (int i = f; i <= l; i++)
                focusCorridor.Add(PointAtClamped(i));

            return focusCorridor;
        }
    }
}
