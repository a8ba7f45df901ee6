// Stand-in for Revit's API, written from this project's callers (not from Autodesk's API): picking.
// Host hook: Selection.QueuedPicks holds the user's next clicks; Selection.LaterPicks holds clicks on
// elements that only exist once the pick starts (e.g. guide lines a command draws), each worked out
// from the document at pick time.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// Picks are answered from <see cref="QueuedPicks"/>, oldest first, then from <see cref="LaterPicks"/>. A queued pick the filter refuses
    /// (AllowElement, and for point, edge and face picks also AllowReference) is dropped, as Revit does
    /// not let such a click select anything, and the next one is tried. When the queues run out the pick
    /// throws <see cref="Autodesk.Revit.Exceptions.OperationCanceledException"/>, as Esc does.
    /// PickObjects takes picks up to the next null entry (the Finish button) or the end of the queue.
    /// </summary>
    public class Selection
    {
        private readonly Document _document;
        private List<ElementId> _selected = new();

        internal Selection(Document document) { _document = document; }

        /// <summary>Host side: the next clicks; a null entry finishes a PickObjects.</summary>
        public Queue<Reference> QueuedPicks { get; } = new();

        /// <summary>Host side: clicks worked out from the document when PickObject runs, taken once QueuedPicks is empty.</summary>
        public Queue<Func<Document, Reference>> LaterPicks { get; } = new();

        public ICollection<ElementId> GetElementIds() => _selected.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _selected = elementIds.ToList();

        private bool Allowed(Reference reference, ObjectType objectType, ISelectionFilter filter)
        {
            var element = _document.GetElement(reference);
            if (element == null) return false;
            if (filter == null) return true;
            if (!filter.AllowElement(element)) return false;
            return objectType == ObjectType.Element || filter.AllowReference(reference, reference.GlobalPoint);
        }

        public Reference PickObject(ObjectType objectType) => PickObject(objectType, (ISelectionFilter)null, null);
        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter) => PickObject(objectType, selectionFilter, null);

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            while (QueuedPicks.Count > 0 || LaterPicks.Count > 0)
            {
                var pick = QueuedPicks.Count > 0 ? QueuedPicks.Dequeue() : LaterPicks.Dequeue()(_document);
                if (pick != null && Allowed(pick, objectType, selectionFilter)) return pick;
            }
            throw new Autodesk.Revit.Exceptions.OperationCanceledException();
        }

        public IList<Reference> PickObjects(ObjectType objectType) => PickObjects(objectType, (ISelectionFilter)null, null);
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => PickObjects(objectType, null, statusPrompt);
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter) => PickObjects(objectType, selectionFilter, null);

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            if (QueuedPicks.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            var picks = new List<Reference>();
            while (QueuedPicks.Count > 0)
            {
                var pick = QueuedPicks.Dequeue();
                if (pick == null) break;
                if (Allowed(pick, objectType, selectionFilter) && !picks.Any(p => p.ElementId == pick.ElementId)) picks.Add(pick);
            }
            return picks;
        }
    }
}
