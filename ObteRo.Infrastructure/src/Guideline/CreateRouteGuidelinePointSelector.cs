/*
 * Lets the user click one of a given set of guideline elements in Revit and returns the clicked
 * point together with that guideline. A selection filter restricts picking to the guidelines'
 * element ids. The picked element id is mapped back to its GuidelineEntity, and the reference's
 * global point is converted to a domain position. Cancelling, an unmatched id or a missing point
 * all yield null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Domain.Guideline;
using ObteRo.Domain.Instance;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;

namespace ObteRo.Infrastructure.Guideline;

public class CreateRouteGuidelinePointSelector : IGuidelinePointSelector
{
private readonly UIDocument _uiDocument;

public CreateRouteGuidelinePointSelector(UIDocument uiDocument)
{
ArgumentNullException.ThrowIfNull(uiDocument);
_uiDocument = uiDocument;
}

public PositionValueObject? SelectPoint(IReadOnlyList<GuidelineEntity> guidelines)
{
// A thin wrapper that keeps only the point and drops the guideline.
var result = SelectPointWithGuideline(guidelines);
return result?.Point;
}

public (PositionValueObject Point, GuidelineEntity TargetGuideline)? SelectPointWithGuideline(IReadOnlyList<GuidelineEntity> guidelines)
{
ArgumentNullException.ThrowIfNull(guidelines);

try
{
// The filter is rebuilt on every call, so only the guidelines passed in this call can be picked.
var filter = new GuidelineSelectionFilter(CreateSelectableIds(guidelines));
// PickObject blocks until the user picks or cancels. Cancelling throws the
// OperationCanceledException handled below.
var picked = _uiDocument.Selection.PickObject(ObjectType.Element, filter, "ガイドラインを選択してください");
// Linear search by raw id value. If ids repeat, the first matching guideline in list order wins.
var guideline = FindMatchingGuideline(guidelines, picked.ElementId.Value);
if (guideline is null)
{
return null;
}

var point = ResolvePickedPoint(picked, guideline);
if (point is null)
{
return null;
}

return (point.ToPositionValueObject(), guideline);
}
catch (Autodesk.Revit.Exceptions.OperationCanceledException)
{
return null;
}
}

private static IReadOnlyCollection<ElementIdValueObject> CreateSelectableIds(IReadOnlyList<GuidelineEntity> guidelines)
{
var ids = new List<ElementIdValueObject>();
ids.AddRange(guidelines.Select(guideline => guideline.Id));
return ids;
}

private static GuidelineEntity? FindMatchingGuideline(
IReadOnlyList<GuidelineEntity> guidelines,
long elementId)
{
foreach (var guideline in guidelines)
{
if (guideline.Id.Value == elementId)
{
return guideline;
}
}

return null;
}

private sealed class GuidelineSelectionFilter : ISelectionFilter
{
/// <summary>
/// Raw long id values are kept in a HashSet so that AllowElement, which Revit calls for each
/// element under the cursor, does a constant-time lookup.
/// </summary>
private readonly HashSet<long> _selectableIds;

public GuidelineSelectionFilter(IReadOnlyCollection<ElementIdValueObject> selectableIds)
{
ArgumentNullException.ThrowIfNull(selectableIds);

var ids = new HashSet<long>();
foreach (var id in selectableIds.Select(id => id.Value))
{
ids.Add(id);
}

_selectableIds = ids;
}

public bool AllowElement(Element element)
{
if (element is null)
{
return false;
}

return _selectableIds.Contains(element.Id.Value);
}

public bool AllowReference(Reference reference, XYZ position)
{
// Any non-null reference passes. The restriction to guidelines is enforced only in AllowElement.
return reference is not null;
}
}

private XYZ? ResolvePickedPoint(Reference picked, GuidelineEntity guideline)
{
ArgumentNullException.ThrowIfNull(picked);
ArgumentNullException.ThrowIfNull(guideline);

// GlobalPoint can be null. A point exactly at the model origin is also reported as zero length, so
// that pick also returns null.
var point = picked.GlobalPoint;
if (point is not null && !point.IsZeroLength())
{
return point;
}

return null;
}
}
