/*
 * Prompts the user to pick one element in the active Revit view and returns that element's id
 * wrapped as a value object. Only family instances that the shape reader classifies as HD can be
 * picked. The nested filter holds the same shape reader, so the HD check runs while the cursor
 * hovers, before the pick completes. Cancelling the pick returns null instead of letting the
 * exception escape.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StretchRouting;
using ObteRo.Domain.StructuralComponent;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace ObteRo.Infrastructure.Routing;

/// <summary>
/// オブジェクトドラッグ伸ばし V2 開始時の HD 部材ピック。
/// </summary>
public sealed class ObjectDragStretchV2StartComponentPicker : IObjectDragStretchV2StartComponentPicker
{
    private readonly UIDocument _uiDocument;
    private readonly IComponentShapeReader _componentShapeReader;

    public ObjectDragStretchV2StartComponentPicker(
        UIDocument uiDocument,
        IComponentShapeReader componentShapeReader)
    {
        _uiDocument = uiDocument ?? throw new ArgumentNullException(nameof(uiDocument));
        _componentShapeReader = componentShapeReader
            ?? throw new ArgumentNullException(nameof(componentShapeReader));
    }

    public ElementIdValueObject? PickStartComponentId()
    {
        try
        {
            // The filter has already rejected non-HD elements during hovering, so the returned
            // reference meets the HD rule and no second check follows.
            var reference = _uiDocument.Selection.PickObject(
                ObjectType.Element,
                new HdOnlySelectionFilter(_componentShapeReader),
                "HD 形状の部材を選択してください。");
            var element = _uiDocument.Document.GetElement(reference);

            return new ElementIdValueObject(element.Id.Value);
        }
        catch (OperationCanceledException)
        {
            // Revit throws this exception when the user cancels with Escape or right-click, and
            // mapping it to null lets callers treat cancellation as "no start component".
            return null;
        }
    }

    private sealed class HdOnlySelectionFilter : ISelectionFilter
    {
        private readonly IComponentShapeReader _componentShapeReader;

        public HdOnlySelectionFilter(IComponentShapeReader componentShapeReader)
        {
            _componentShapeReader = componentShapeReader
                ?? throw new ArgumentNullException(nameof(componentShapeReader));
        }

        public bool AllowElement(Element element)
        {
            // Elements that are not family instances are rejected before the reader is called, so
            // the reader only ever receives family instance ids.
            if (element is not FamilyInstance familyInstance)
            {
                return false;
            }

            return _componentShapeReader.GetComponentShape(
                new ElementIdValueObject(familyInstance.Id.Value)) == ComponentShape.HD;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // Any reference on an allowed element is accepted, so the restriction works at element
            // level only.
            return true;
        }
    }
}
