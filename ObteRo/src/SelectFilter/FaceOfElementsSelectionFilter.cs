/*
 * Allows picking any element from a given id set and, for references, only planar faces that
 * belong to one of those elements.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace ObteRo.SelectFilter;

/// <summary>
/// 指定した ElementId 配列のいずれかの面（平面面）を選択可能にするフィルター。
/// フィーダーサポートルートの「サポートベース面選択」ステップで使用。
/// </summary>
public class FaceOfElementsSelectionFilter : ISelectionFilter
{
    private readonly Document _doc;
    private readonly HashSet<ElementId> _allowed;

    public FaceOfElementsSelectionFilter(Document doc, IEnumerable<ElementId> allowedIds)
    {
        _doc = doc;
        _allowed = new HashSet<ElementId>();
        // A null id list is treated as empty, so nothing can be picked.
        foreach (ElementId id in allowedIds ?? Array.Empty<ElementId>())
        {
            _allowed.Add(id);
        }
    }

    public bool AllowElement(Element? elem) => elem != null && _allowed.Contains(elem.Id);

    public bool AllowReference(Reference? reference, XYZ position)
    {
        if (reference == null)
            return false;
        // The id is checked on the reference itself before the element is fetched, so references
        // to other elements skip the document lookup.
        if (!_allowed.Contains(reference.ElementId))
            return false;

        Element? element = _doc.GetElement(reference);
        if (element == null)
            return false;

        GeometryObject? geom = element.GetGeometryObjectFromReference(reference);
        return geom is PlanarFace;
    }
}
