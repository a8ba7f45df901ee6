/*
 * Allows any element and, for references, only those that resolve to a planar face of some element
 * in the document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace ObteRo.SelectFilter
{
    /// <summary>
    /// 平面面のみを選択可能にするフィルター（部材を参照で取っても可）
    /// </summary>
    internal sealed class PlanarFaceOnlySelectionFilter : ISelectionFilter
    {
        private readonly Document _document;

        public PlanarFaceOnlySelectionFilter(Document document)
        {
            _document = document;
        }

        public bool AllowElement(Element element)
        {
            // 部材をダイレクトに選択する場合は通常どおり許可
            return true;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // The element is fetched from the reference so that its geometry object can be read.
            Element? element = _document.GetElement(reference);
            if (element == null)
                return false;

            GeometryObject? geom = element.GetGeometryObjectFromReference(reference);
            // Edges, curved faces and other non-planar geometry are refused.
            return geom is PlanarFace;
        }
    }
}
