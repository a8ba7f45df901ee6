/*
 * Stateless vector geometry over Revit XYZ values. DistPointToSeg projects a point onto a segment.
 * MinDistanceBetweenSegments solves for the closest pair of points on two segments, then also
 * checks all four endpoints with DistPointToSeg. MinDistanceLineToSegment passes a Revit Line's
 * two end points into that routine. GetRepPoint picks one representative point for a family
 * instance from its location or its bounding box.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent;
using System;

namespace ObteRo.Models.Routing.Stretch
{
    /// <summary>
    /// ストレッチ計算に必要な幾何学計算（距離計算や代表点取得など）を提供するクラスです。
    /// </summary>
    internal class StretchGeometry
    {
        /// <summary>
        /// 指定した点から線分までの最短距離を計算します。
        /// </summary>
        /// <param name="targetPoint">ターゲットとなる点</param>
        /// <param name="startPoint">線分の始点</param>
        /// <param name="endPoint">線分の終点</param>
        /// <returns>点から線分までの最短距離</returns>
        public double DistPointToSeg(XYZ targetPoint, XYZ startPoint, XYZ endPoint)
        {
            // The squared length avoids a square root and is also the denominator of the
            // projection parameter t below.
            XYZ segmentVector = endPoint - startPoint;
            double segmentLenSq = segmentVector.DotProduct(segmentVector);

            // A near-zero length would make t divide by almost zero, so the segment is measured as
            // the single point startPoint.
            if (segmentLenSq < 1e-12)
            {
                // 始点と終点が同じ場合（点としての距離）
                return targetPoint.DistanceTo(startPoint);
            }

            XYZ pointVector = targetPoint - startPoint;
            // t is the position of the perpendicular foot along the segment, 0 at startPoint and 1
            // at endPoint. Example: for the segment (0,0,0) to (10,0,0), target (4,3,0) gives t =
            // 40/100 = 0.4, projection (4,0,0) and distance 3. Target (15,3,0) gives t = 1.5,
            // clamped to 1, projection (10,0,0) and distance √34 ≈ 5.83.
            double t = pointVector.DotProduct(segmentVector) / segmentLenSq;

            // tを0から1の範囲にクランプして線分上の最近傍点を求める
            t = Math.Max(0.0, Math.Min(1.0, t));

            XYZ projection = startPoint + (t * segmentVector);
            return targetPoint.DistanceTo(projection);
        }

        /// <summary>
        /// 直線と線分の最短距離を計算します。
        /// </summary>
        /// <param name="line">１つ目の線分</param>
        /// <param name="segmentStart">２つ目の線分の始点</param>
        /// <param name="segmentEnd">２つ目の線分の終点</param>
        /// <returns>線分間の最短距離</returns>
        public double MinDistanceLineToSegment(Line line, XYZ segmentStart, XYZ segmentEnd)
        {
            // Only the Line's two end points are used, so the line is measured as the bounded
            // segment between them.
            return MinDistanceBetweenSegments(line.GetEndPoint(0), line.GetEndPoint(1), segmentStart, segmentEnd);
        }

        /// <summary>
        /// 2つの線分間の最短距離を計算します。
        /// </summary>
        /// <param name="firstSegmentStart">１つ目の線分の始点</param>
        /// <param name="firstSegmentEnd">１つ目の線分の終点</param>
        /// <param name="secondSegmentStart">２つ目の線分の始点</param>
        /// <param name="secondSegmentEnd">２つ目の線分の終点</param>
        /// <returns>線分間の最短距離</returns>
        public double MinDistanceBetweenSegments(XYZ firstSegmentStart, XYZ firstSegmentEnd, XYZ secondSegmentStart, XYZ secondSegmentEnd)
        {
            // Call the first vector u, the second v and startPointDelta w. The five dot products
            // below, u·u, u·v, v·v, u·w and v·w, are the coefficients of the closest-point
            // equations.
            XYZ firstSegmentVector = firstSegmentEnd - firstSegmentStart;
            XYZ secondSegmentVector = secondSegmentEnd - secondSegmentStart;
            XYZ startPointDelta = firstSegmentStart - secondSegmentStart;

            double firstSegmentLenSq = firstSegmentVector.DotProduct(firstSegmentVector);
            double dotFirstSecond = firstSegmentVector.DotProduct(secondSegmentVector);
            double secondSegmentLenSq = secondSegmentVector.DotProduct(secondSegmentVector);
            double dotFirstDelta = firstSegmentVector.DotProduct(startPointDelta);
            double dotSecondDelta = secondSegmentVector.DotProduct(startPointDelta);

            // This is |u|²|v|² − (u·v)², which is zero when the segments are parallel or one of
            // them has zero length.
            double denominator = (firstSegmentLenSq * secondSegmentLenSq) - (dotFirstSecond * dotFirstSecond);

            double firstParam;
            double firstParamDenominator = denominator;
            double secondParamDenominator = denominator;
            double secondParam;

            if (denominator < 1e-12)
            {
                // 線分が平行している場合
                firstParam = 0.0;
                // In the near-parallel case the first parameter is pinned to 0, so
                // firstSegmentStart is used. The second parameter becomes the projection of that
                // point onto the second segment, (v·w)/(v·v), with its own denominator.
                firstParamDenominator = 1.0;
                secondParam = dotSecondDelta;
                secondParamDenominator = secondSegmentLenSq;
            }
            else
            {
                // 一般的な平行でない線分の場合
                firstParam = (dotFirstSecond * dotSecondDelta) - (secondSegmentLenSq * dotFirstDelta);
                secondParam = (firstSegmentLenSq * dotSecondDelta) - (dotFirstSecond * dotFirstDelta);
            }

            // Numerators below 1e-12 become 0 without a division. Example: first segment
            // (0,0,0)–(10,0,0), second segment (5,−5,2)–(5,5,2). Here u·u = 100, u·v = 0, v·v =
            // 100, u·w = −50, v·w = 50 and the denominator is 10000. Both numerators are 5000, so
            // both parameters are 0.5, the points are (5,0,0) and (5,0,2), and the distance is 2.
            double firstParamNormalized = Math.Abs(firstParam) < 1e-12 ? 0.0 : firstParam / firstParamDenominator;
            double secondParamNormalized = Math.Abs(secondParam) < 1e-12 ? 0.0 : secondParam / secondParamDenominator;

            // 範囲を0-1に制限
            firstParamNormalized = Math.Max(0.0, Math.Min(1.0, firstParamNormalized));
            secondParamNormalized = Math.Max(0.0, Math.Min(1.0, secondParamNormalized));

            // This is (firstStart + s·u) − (secondStart + t·v), written through w = firstStart −
            // secondStart.
            XYZ closestPointDiff = (startPointDelta + (firstParamNormalized * firstSegmentVector)) - (secondParamNormalized * secondSegmentVector);

            double distance = Math.Sqrt(closestPointDiff.DotProduct(closestPointDiff));

            // 端点から相手の線分までの距離とも比較し、最短距離を求める
            distance = Math.Min(distance, DistPointToSeg(firstSegmentStart, secondSegmentStart, secondSegmentEnd));
            distance = Math.Min(distance, DistPointToSeg(firstSegmentEnd, secondSegmentStart, secondSegmentEnd));
            distance = Math.Min(distance, DistPointToSeg(secondSegmentStart, firstSegmentStart, firstSegmentEnd));
            distance = Math.Min(distance, DistPointToSeg(secondSegmentEnd, firstSegmentStart, firstSegmentEnd));

            return distance;
        }

        /// <summary>
        /// ファミリインスタンスの代表点を取得します。
        /// 優先度: LocationPoint > LocationCurve の中点 > ファミリインスタンスのバウンディングボックスの中心 > (0, 0, 0)
        /// </summary>
        /// <param name="familyInstance">対象のファミリインスタンス（null の場合は (0, 0, 0) を返す）</param>
        /// <returns>代表点</returns>
        public XYZ GetRepPoint(FamilyInstance familyInstance)
        {
            // A null instance returns the origin rather than throwing.
            if (familyInstance == null)
                return XYZ.Zero;

            // 1. LocationPoint を優先
            if (familyInstance.Location is LocationPoint locationPoint)
            {
                return locationPoint.Point;
            }

            // 2. LocationCurve の場合は中点
            if (familyInstance.Location is LocationCurve locationCurve)
            {
                // Evaluate with normalized parameter 0.5 gives the parametric midpoint of the
                // curve. A null Curve yields (0,0,0).
                return locationCurve.Curve?.Evaluate(0.5, true) ?? XYZ.Zero;
            }

            // 3. それ以外はバウンディングボックスの中心
            BoundingBoxXYZ bbox = familyInstance.get_BoundingBox(null);
            // Passing null as the view asks get_BoundingBox for model extents. A null box falls
            // through to the zero point.
            if (bbox != null)
            {
                return (bbox.Min + bbox.Max) * 0.5;
            }

            // 4. 最後のフォールバック
            return XYZ.Zero;
        }
    }
}
