// Stand-in for Revit's API, written from this project's callers (not from Autodesk's API): element
// collection and filters over the in-memory document.
namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        internal abstract bool PassesFilter(Element element);
    }

    public abstract class ElementQuickFilter : ElementFilter { }

    public class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<BuiltInCategory> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = new HashSet<BuiltInCategory>(categories); }
        internal override bool PassesFilter(Element element) => element.Category != null && _categories.Contains(element.Category.BuiltInCategory);
    }

    /// <summary>Passes elements whose bounding box meets the outline.</summary>
    public class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }

        internal override bool PassesFilter(Element element)
        {
            var box = element.get_BoundingBox(null);
            return box != null && _outline.Intersects(new Outline(box.Min, box.Max), 0);
        }
    }

    /// <summary>Collects the document's elements that pass every filter applied so far, in creation order.</summary>
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document _document;
        private readonly List<Func<Element, bool>> _filters = new();

        public FilteredElementCollector(Document document) { _document = document; }

        /// <summary>Elements "visible in a view": the stand-in has no visibility, so all of them.</summary>
        public FilteredElementCollector(Document document, ElementId viewId) { _document = document; }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            _document = document;
            var ids = new HashSet<ElementId>(elementIds);
            _filters.Add(e => ids.Contains(e.Id));
        }

        private FilteredElementCollector Where(Func<Element, bool> filter) { _filters.Add(filter); return this; }

        /// <summary>Elements of the class or of a class derived from it.</summary>
        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);

        public IList<Element> ToElements() => this.ToList();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();

        public IEnumerator<Element> GetEnumerator() =>
            _document.Elements.ToList().Where(e => _filters.All(f => f(e))).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}
