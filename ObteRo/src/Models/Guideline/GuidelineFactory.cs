/*
 * Creates guideline model curves in the active Revit document and records each one so
 * ClearGuideLines can delete them together. Every line is placed on a new sketch plane whose
 * normal is perpendicular to the line, because a model curve must lie in its sketch plane. Lengths
 * use 1000 document internal units without conversion. Both creating and deleting modify the
 * document, so calls need an open transaction.
 */
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

using ObteRo.Models.Geometry;
using ObteRo.Utils;

namespace ObteRo.Models.Guideline
{
    /// <summary>
    /// ガイドライン作成ファクトリ
    /// </summary>
    internal class GuidelineFactory
    {
        private const double GuideLineDistance = 1000.0; // ガイドラインの長さ
        private readonly List<ModelCurve> _guideLines = new();

        /// <summary>
        /// コネクタから法線ガイドラインを作成
        /// </summary>
        /// <param name="connector">基準となるコネクタ</param>
        public void CreateNormalGuideLine(Connector connector)
        {
            // コネクタの情報を取得
            var origin = connector.Origin;
            // The line runs along the connector's BasisZ, while the plane uses BasisX as its
            // normal; the two axes are perpendicular, so the line lies in the sketch plane.
            var normalDirection = connector.CoordinateSystem.BasisZ;

            // 平面を作成
            var plane = Plane.CreateByNormalAndOrigin(connector.CoordinateSystem.BasisX, origin);
            var sketchPlane = SketchPlane.Create(RevitApi.Doc, plane);

            // ガイドラインを作成
            var line = Line.CreateBound(origin, origin + normalDirection * GuideLineDistance);
            // This is a one-sided ray starting at the connector origin, unlike CreateGuideLine,
            // which extends the same distance both ways.
            var modelCurve = RevitApi.Doc.Create.NewModelCurve(line, sketchPlane);

            _guideLines.Add(modelCurve);
        }

        /// <summary>
        /// 指定された座標から垂直方向のガイドラインを作成
        /// </summary>
        /// <param name="basePoint">基準点</param>
        public void CreateOrthogonalGuideLines(XYZ basePoint)
        {
            // XYZ平面ごとの垂直方向を定義
            var orthogonalPlaneNormals = new[]
            {
            (XYZ.BasisX, XYZ.BasisY), // XY平面の基準方向（X軸方向への垂直）
            (XYZ.BasisY, XYZ.BasisZ), // YZ平面の基準方向（Y軸方向への垂直）
            (XYZ.BasisZ, XYZ.BasisX)  // XZ平面の基準方向（Z軸方向への垂直）
        };

            // 各平面に対してガイドラインを作成
            foreach ((var curveDirection, var planeNormal) in orthogonalPlaneNormals)
            {
                // ガイドラインを作成し、リストに追加
                CreateGuideLine(basePoint, curveDirection, planeNormal);
            }
        }

        /// <summary>
        /// 作成したガイドラインを全て削除
        /// </summary>
        public void ClearGuideLines()
        {
            // Skipping an empty list avoids a document Delete call that has nothing to delete.
            if (_guideLines.Count > 0)
            {
                var doc = RevitApi.Doc;

                List<ElementId> elementIds = new List<ElementId>();
                elementIds.AddRange(_guideLines.Select(g => g.Id));

                doc.Delete(elementIds);
                // The list is emptied only after deletion so later calls do not try to delete the
                // same element ids again.
                _guideLines.Clear(); // リストをクリア
            }
        }

        /// <summary>
        /// planeNormal must be perpendicular to lineDirection, or the line leaves the sketch plane
        /// and Revit rejects the model curve. For example, basePoint (0,0,0) with direction X gives
        /// a line from (-1000,0,0) to (1000,0,0). CreateOrthogonalGuideLines calls this with the
        /// X/Y, Y/Z and Z/X direction/normal pairs.
        /// </summary>
        public ModelCurve CreateGuideLine(XYZ basePoint, XYZ lineDirection, XYZ planeNormal)
        {
            // 平面を作成
            var plane = Plane.CreateByNormalAndOrigin(planeNormal, basePoint);
            var sketchPlane = SketchPlane.Create(RevitApi.Doc, plane);

            // ガイドラインを作成
            var line = Line.CreateBound(basePoint - lineDirection * GuideLineDistance,
                basePoint + lineDirection * GuideLineDistance);
            var modelCurve = RevitApi.Doc.Create.NewModelCurve(line, sketchPlane);

            _guideLines.Add(modelCurve);

            return modelCurve;
        }
    }
}
