/*
 * Limits picking to two elements, a wire id and a face id, for both elements and references, with
 * no check on the kind of geometry referenced.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace ObteRo.SelectFilter
{
    internal sealed class PreviewOnlySelectionFilter : ISelectionFilter
    {
        private readonly Document _doc;
        private readonly ElementId _wireId;
        private readonly ElementId _faceId;

        public PreviewOnlySelectionFilter(
            Document doc,
            ElementId wireId,
            ElementId faceId)
        {
            _doc = doc;
            _wireId = wireId;
            _faceId = faceId;
        }

        public bool AllowElement(Element elem)
        {
            // A null element is refused; a match on either id is enough.
            return elem != null && (elem.Id == _wireId || elem.Id == _faceId);
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            Element? e = _doc.GetElement(reference);
            return e != null && (e.Id == _wireId || e.Id == _faceId);
        }
    }
}
