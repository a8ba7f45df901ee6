/*
 * Lets the user pick a point on one of the given guideline elements in the Revit UI and returns it
 * as a domain position, optionally paired with the matching guideline entity. Both public methods
 * build a selection filter from the guidelines' ids, then call PickObject in point-on-element
 * mode, so only those elements can be clicked. Cancelling the pick gives null in both methods.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DomainGuidelineEntity = ObteRo.Domain.Guideline.GuidelineEntity;
using ObteRo.Domain.Guideline;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;

namespace ObteRo.Infrastructure.Guideline;
using Instance = ObteRo.Domain.Instance;

public class GuidelinePointSelector : IGuidelinePointSelector
{
    private readonly UIDocument _uiDocument;

    public GuidelinePointSelector(UIDocument uiDocument)
    {
        ArgumentNullException.ThrowIfNull(uiDocument);

        _uiDocument = uiDocument;
    }

    public Instance.PositionValueObject? SelectPoint(IReadOnlyList<DomainGuidelineEntity> guidelines)
    {
        ArgumentNullException.ThrowIfNull(guidelines);

        try
        {
            // The filter is rebuilt on each call from the list passed in, so the selectable set
            // matches exactly the guidelines given this time.
            var selectionFilter = CreateFilter(guidelines);
            // PickObject throws OperationCanceledException when the user presses Escape, which is
            // turned into a null result.
            var reference = _uiDocument.Selection.PickObject(ObjectType.PointOnElement, selectionFilter, "ガイドライン上の点を選択してください");
            return reference.GlobalPoint.ToPositionValueObject();
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    public (Instance.PositionValueObject Point, DomainGuidelineEntity TargetGuideline)? SelectPointWithGuideline(IReadOnlyList<DomainGuidelineEntity> guidelines)
    {
        ArgumentNullException.ThrowIfNull(guidelines);

        try
        {
            var selectionFilter = CreateFilter(guidelines);
            // Same filter and prompt as SelectPoint; GlobalPoint is the clicked location in model
            // coordinates rather than a point local to the element.
            var reference = _uiDocument.Selection.PickObject(ObjectType.PointOnElement, selectionFilter, "ガイドライン上の点を選択してください");
            var selectedPoint = reference.GlobalPoint;
            // The picked element id is matched against the guideline list to return the entity as
            // well as the point.
            var selectedGuidelineId = reference.ElementId.Value;

            DomainGuidelineEntity? selectedGuideline = null;
            // Linear scan that stops at the first match, so if the list holds duplicate ids the
            // earlier entry is returned.
            foreach (var guideline in guidelines)
            {
                if (guideline.Id.Value == selectedGuidelineId)
                {
                    selectedGuideline = guideline;
                    break;
                }
            }

            // Returns null when the picked element is not among the given guidelines.
            if (selectedGuideline == null)
            {
                return null;
            }

            return (selectedPoint.ToPositionValueObject(), selectedGuideline);
        }
        catch (OperationCanceledException)
        {
            // Escape during this pick is handled the same way as in SelectPoint.
            return null;
        }
    }

    private static GuidelineSelectionFilter CreateFilter(IReadOnlyList<DomainGuidelineEntity> guidelines)
    {
        var selectableIds = new List<Instance.ElementIdValueObject>();
        // Materialized into a List because the filter constructor takes an IReadOnlyCollection,
        // which the lazy Select result is not.
        selectableIds.AddRange(guidelines.Select(g => g.Id));
        return new GuidelineSelectionFilter(selectableIds);
    }

    private sealed class GuidelineSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Ids are kept as raw long values so they compare directly with Element.Id.Value in
        /// AllowElement.
        /// </summary>
        private readonly HashSet<long> _selectableIds;

        public GuidelineSelectionFilter(IReadOnlyCollection<Instance.ElementIdValueObject> selectableIds)
        {
            ArgumentNullException.ThrowIfNull(selectableIds);

            // Duplicate ids collapse into one entry, and the hash set gives constant-time lookups
            // while the cursor moves over elements.
            var ids = new HashSet<long>();

            foreach (var id in selectableIds.Select(id => id.Value))
            {
                ids.Add(id);
            }

            _selectableIds = ids;
        }

        /// <summary>
        /// Restricts picking to the guideline elements; an empty list makes nothing selectable.
        /// </summary>
        public bool AllowElement(Element element)
        {
            return element != null && _selectableIds.Contains(element.Id.Value);
        }

        /// <summary>
        /// Any point on an allowed element is accepted.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => reference != null;
    }
}
