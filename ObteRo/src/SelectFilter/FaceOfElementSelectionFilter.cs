/*
 * Restricts picking to one target element and, when picking by reference, to planar faces of that
 * element only.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace ObteRo.SelectFilter
{
    /// <summary>
    /// 指定部材の平面面だけを選択可能にするフィルター
    /// </summary>
    internal sealed class FaceOfElementSelectionFilter : ISelectionFilter
    {
        private readonly Document _document;
        private readonly ElementId _targetId;

        public FaceOfElementSelectionFilter(Document document, ElementId targetId)
        {
            _document = document;
            _targetId = targetId;
        }

        public bool AllowElement(Element element)
        {
            return element.Id == _targetId;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            Element? element = _document.GetElement(reference);
            // A reference that resolves to no element, or to any other element, is refused before
            // its geometry is read.
            if (element == null || element.Id != _targetId)
            {
                return false;
            }

            GeometryObject? geom = element.GetGeometryObjectFromReference(reference);
            // Curved faces, edges and other geometry from the target return false.
            return geom is PlanarFace;
        }
    }
}
