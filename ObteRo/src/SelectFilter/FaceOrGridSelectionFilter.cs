/*
 * Accepts every element and decides at reference level: a planar face of any element or any Grid
 * passes, while everything else and any exception fail.
 */
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;

namespace ObteRo.SelectFilter
{
    /// <summary>
    /// 面選択またはグリッド選択用のフィルタークラス
    /// 面（PlanarFace）とグリッド（Grid）を選択可能
    /// </summary>
    internal sealed class FaceOrGridSelectionFilter : ISelectionFilter
    {
        private Document _doc;

        public FaceOrGridSelectionFilter(Document doc)
        {
            _doc = doc;
        }

        public bool AllowElement(Element elem)
        {
            // 要素選択では制限なし（判定は参照側で行う）
            return true;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // Geometry lookup is wrapped so that a reference it cannot resolve rejects the pick
            // instead of raising an exception out of the filter.
            try
            {
                Element element = _doc.GetElement(reference);
                if (element == null)
                    return false;

                // 平面面の場合
                GeometryObject geomObject = element.GetGeometryObjectFromReference(reference);
                // The face test comes first, so a planar face reference passes whatever element it
                // belongs to.
                if (geomObject is PlanarFace)
                    return true;

                // グリッドの場合
                if (element is Grid)
                    return true;

                return false;
            }
            catch
            {
                // 何らかの例外が発生した場合は選択を許可しない
                return false;
            }
        }
    }
}
