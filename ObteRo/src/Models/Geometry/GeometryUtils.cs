/*
 * Revit XYZ helpers that intersect two infinite 3D lines and test whether a point lies strictly
 * inside a segment. The intersection finds the closest points of the two lines and returns one
 * only when they coincide within 1e-6, so skew lines give null as well as parallel ones.
 */
using Autodesk.Revit.DB;

namespace ObteRo.Models.Geometry
{
    internal static class GeometryUtils
    {
        /// <summary>
        /// 3次元空間の2つの直線の交点（存在する場合のみ）を計算する。
        /// </summary>
        /// <param name="point1">直線1上の点</param>
        /// <param name="direction1">直線1の方向ベクトル</param>
        /// <param name="point2">直線2上の点</param>
        /// <param name="direction2">直線2の方向ベクトル</param>
        /// <returns>交点（存在する場合）。存在しない場合はnull。</returns>
        public static XYZ? GetLineIntersection(XYZ point1, XYZ direction1, XYZ point2, XYZ direction2)
        {
            if (direction1.IsParallelTo(direction2))
#pragma warning disable CS8603 // Null 参照の可能性がある戻り値
                return null; // 平行線の場合、交点なし
#pragma warning restore CS8603 // Null 参照の可能性がある戻り値

            var w0 = point1 - point2;
            var a = direction1.DotProduct(direction1);
            var b = direction1.DotProduct(direction2);
            var c = direction2.DotProduct(direction2);
            var d = direction1.DotProduct(w0);
            var e = direction2.DotProduct(w0);

            // denom equals the squared length of direction1 × direction2, so after the parallel
            // check (cross length at least 1e-9) it is at least 1e-18 and the division stays
            // finite.
            var denom = a * c - b * b;
            // Example: point1 (0,0,0) with direction (1,0,0) and point2 (2,-1,0) with direction
            // (0,1,0) give w0 (-2,1,0), a=1, b=0, c=1, d=-2, e=1, denom 1, so t1=2 and t2=1, and
            // both lines meet at (2,0,0).
            var t1 = ((b * e) - (c * d)) / denom;
            var t2 = ((a * e) - (b * d)) / denom;

            var p1 = point1 + direction1.Multiply(t1);
            var p2 = point2 + direction2.Multiply(t2);

            // 許容誤差内で一致する場合のみ交点を返す
            if ((p1 - p2).GetLength() > 1e-6)
#pragma warning disable CS8603 // Null 参照の可能性がある戻り値
                return null;
#pragma warning restore CS8603 // Null 参照の可能性がある戻り値

            return p1; // 交点を返す
        }

        public static bool IsPointOnSegment(XYZ startPoint, XYZ endPoint, XYZ point, double tolerance = 1e-6)
        {
            var lineVector = endPoint - startPoint;
            var lineLengthSquared = lineVector.DotProduct(lineVector);

            if (lineLengthSquared < tolerance * tolerance)
            {
                return false; // startPointとendPointが同じ場合、線分が無い
            }

            var pointVector = point - startPoint;
            var t = lineVector.DotProduct(pointVector) / lineLengthSquared;

            // t is the projection's position along the segment from 0 at start to 1 at end. For
            // the segment (0,0,0)-(10,0,0), the point (5,0,0) gives t=0.5 and passes, while
            // (0,0,0) gives t=0 and is rejected.
            if (t <= tolerance || t >= 1 - tolerance)
            {
                return false; // 始点と終点の端点上は除外
            }

            var projection = startPoint + lineVector.Multiply(t);
            if (projection.DistanceTo(point) > tolerance)
            {
                return false; // 投影点と指定点の距離が許容誤差を超える場合
            }

            return true; // 線分上のすべての条件を満たす
        }
    }

    internal static class XYZExtensions
    {
        public static bool IsParallelTo(this XYZ vector1, XYZ vector2, double tolerance = 1e-9)
        {
            // The tolerance applies to the raw cross product length, so it depends on the vectors'
            // magnitudes as well as their angle.
            return vector1.CrossProduct(vector2).GetLength() < tolerance;
        }
    }
}
