/*
 * Drives the interactive picks for adjusting a support. The first pick selects a support and turns
 * it into a context that holds its operation type, horizontal direction, center, horizontal steel
 * bounding box and the boxes of the components it currently supports. The second pick selects a
 * target component and returns its axis-aligned bounding box. Both picks return null when the user
 * presses Esc. A wrong element or a missing bounding box throws InvalidOperationException. The
 * class keeps no state between calls, so the caller decides the order of the picks.
 */
namespace ObteRo.Infrastructure.Support;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;
using System;

/// <summary>
/// 耐震支持材調整選択器
/// </summary>
public sealed class SeismicSupportAdjustmentSelector : ISupportOperationSelector
{
    private readonly UIDocument _uiDocument;
    private readonly Document _document;

    public SeismicSupportAdjustmentSelector(UIDocument uiDocument, Document document)
    {
        ArgumentNullException.ThrowIfNull(uiDocument);
        ArgumentNullException.ThrowIfNull(document);
        _uiDocument = uiDocument;
        _document = document;
    }

    /// <inheritdoc />
    public SupportAdjustmentContextEntity? PickSupportForOperation()
    {
        try
        {
            var selectionFilter = new SupportSelectionFilter();
            // PickObject blocks until the user clicks an element that passes the filter or
            // cancels.
            Reference reference = _uiDocument.Selection.PickObject(
                ObjectType.Element,
                selectionFilter,
                "調整する支持材を選択してください（SH01/SS02）。Escキーで終了します。");

            // The returned element is checked again after the filter, and anything that is not a
            // FamilyInstance throws instead of returning null.
            if (_document.GetElement(reference.ElementId) is not FamilyInstance instance)
            {
                throw new InvalidOperationException("選択した要素が支持材ファミリインスタンスではありません。");
            }

            return BuildAdjustmentContext(instance);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Revit raises OperationCanceledException on Esc. Returning null tells the caller that
            // the user stopped, as opposed to an error.
            return null;
        }
    }

    /// <inheritdoc />
    public AxisAlignedBoundingBoxValueObject? PickTargetComponentBoundingBox()
    {
        try
        {
            var selectionFilter = new AdjustmentTargetComponentSelectionFilter();
            Reference reference = _uiDocument.Selection.PickObject(
                ObjectType.Element,
                selectionFilter,
                "調整先の構成部材（ケーブルラック継手）を選択してください。Escキーで終了します。");

            Element targetComponent = _document.GetElement(reference.ElementId)
                ?? throw new InvalidOperationException("選択した調整先構成部材を取得できませんでした。");

            // A null box from the helper becomes an exception, so a non-null return always carries
            // a usable box.
            return ElementBoundingBoxHelper.TryGetAxisAlignedBoundingBox(targetComponent)
                ?? throw new InvalidOperationException("選択した調整先構成部材のバウンディングボックスを取得できませんでした。");
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// 選択された支持材から調整対象エンティティを構築する。
    /// </summary>
    private SupportAdjustmentContextEntity BuildAdjustmentContext(FamilyInstance instance)
    {
        // The shape code text decides the operation type, and that type in turn chooses which
        // length parameter is read a few lines below.
        string shapeCode = SupportParameterMapper.GetShapeCodeTypeText(instance);
        SupportOperationTargetTypeEnum operationType =
            SupportOperationContextHelper.ResolveOperationType(shapeCode);

        DirectionValueObject supportDirection = GeometryConverter.ToDirectionValueObject(
            GeometryHelper.GetHorizontalPrimaryDirection(instance.GetTransform()));
        PositionValueObject centerPosition = GeometryConverter.GetLocationPointPosition(instance);
        // The length stays in feet, Revit's internal unit, and is passed on unconverted to the
        // supported-component search.
        double currentLengthFt = SupportParameterMapper.GetHorizontalSteelLengthFt(instance, operationType);
        // The box is taken from the nested instance chosen by the "Support_Htype" selector, not
        // from the whole support.
        var currentBoundingBox = ElementBoundingBoxHelper.TryGetAxisAlignedBoundingBox(
            SupportStrengthParameterResolver.ResolveSelectedNestedInstanceBySelector(instance, "Support_Htype"))
            ?? throw new InvalidOperationException("横鋼材のバウンディングボックスを取得できませんでした。");

        // The search uses the steel box, center, direction and current length together to find the
        // components the support covers now.
        var supportedComps = SupportOperationContextHelper.FindCurrentSupportedComponentBoundingBoxes(
            _document, currentBoundingBox, centerPosition, supportDirection, currentLengthFt);

        return new SupportAdjustmentContextEntity(
            elementId: RevitTypeConverter.ToElementIdValueObject(instance.Id),
            operationType: operationType,
            horizontalSteelDirection: supportDirection,
            position: centerPosition,
            horizontalSteelBoundingBox: currentBoundingBox,
            currentSupportedComponentBoundingBoxes: supportedComps);
    }
}
