/*
 * Lets the user pick supports one at a time for combination, with the status prompt switching
 * between a first-pick and a second-pick message. Each successful pick builds a context from the
 * support's shape code, horizontal direction, center, horizontal steel bounding box and currently
 * supported components. The only mutable state is _isNextFirstPick. It flips after each successful
 * pick and resets to true on Esc or on InvalidOperationException, so an interrupted pair starts
 * again with the first prompt.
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
/// 耐震支持材一体化選択器
/// </summary>
public sealed class SeismicSupportCombinationSelector : ISupportCombinationSelector
{
    /// <summary>
    /// True means the next call shows the first-pick prompt. Starting from true, a success gives
    /// false and the second prompt, and another success gives true again.
    /// </summary>
    private bool _isNextFirstPick = true;

    private const string FirstPickStatusMessage = "1つ目の支持材を選択してください（SH01/SS02）。Escキーで終了します。";
    private const string SecondPickStatusMessage = "2つ目の支持材を選択してください（SH01/SS02）。Escキーで終了します。";
    
    private readonly UIDocument _uiDocument;
    private readonly Document _document;

    public SeismicSupportCombinationSelector(UIDocument uiDocument, Document document)
    {
        ArgumentNullException.ThrowIfNull(uiDocument);
        ArgumentNullException.ThrowIfNull(document);
        _uiDocument = uiDocument;
        _document = document;
    }

    /// <inheritdoc />
    public SupportCombinationContextEntity? PickSupportForCombination()
    {
        // The prompt is chosen from the flag before the pick, so it reflects the state left by the
        // previous call.
        string statusPrompt = _isNextFirstPick ? FirstPickStatusMessage : SecondPickStatusMessage;

        try
        {
            var selectionFilter = new SupportSelectionFilter();
            Reference reference = _uiDocument.Selection.PickObject(
                ObjectType.Element,
                selectionFilter,
                statusPrompt);

            if (_document.GetElement(reference.ElementId) is not FamilyInstance instance)
            {
                throw new InvalidOperationException("選択した要素が支持材ファミリインスタンスではありません。");
            }

            SupportCombinationContextEntity context = BuildCombinationContext(instance);
            // The flag flips only after the context has been built, so a pick that fails while
            // building does not advance the pair.
            _isNextFirstPick = !_isNextFirstPick;
            return context;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Esc resets the flag so that the next call begins a fresh pair with the first prompt.
            _isNextFirstPick = true;
            return null;
        }
        catch (InvalidOperationException)
        {
            // The flag is reset before `throw;` rethrows the same exception to the caller.
            _isNextFirstPick = true;
            throw;
        }
    }

    /// <summary>
    /// 選択された支持材から一体化コンテキストエンティティを構築する。
    /// </summary>
    private SupportCombinationContextEntity BuildCombinationContext(FamilyInstance instance)
    {
        // The shape code decides the operation type, which selects the length parameter read
        // below.
        string shapeCode = SupportParameterMapper.GetShapeCodeTypeText(instance);
        SupportOperationTargetTypeEnum operationType =
            SupportOperationContextHelper.ResolveOperationType(shapeCode);

        DirectionValueObject supportDirection = GeometryConverter.ToDirectionValueObject(
            GeometryHelper.GetHorizontalPrimaryDirection(instance.GetTransform()));
        PositionValueObject centerPosition = GeometryConverter.GetLocationPointPosition(instance);
        double currentLengthFt = SupportParameterMapper.GetHorizontalSteelLengthFt(instance, operationType);
        // The box belongs to the nested instance chosen by the "Support_Htype" selector, not to
        // the whole support.
        var currentBoundingBox = ElementBoundingBoxHelper.TryGetAxisAlignedBoundingBox(
            SupportStrengthParameterResolver.ResolveSelectedNestedInstanceBySelector(instance, "Support_Htype"))
            ?? throw new InvalidOperationException("横鋼材のバウンディングボックスを取得できませんでした。");

        // The steel box, center, direction and length in feet together locate the components the
        // support currently covers.
        var supportedComps = SupportOperationContextHelper.FindCurrentSupportedComponentBoundingBoxes(
            _document, currentBoundingBox, centerPosition, supportDirection, currentLengthFt);

        return new SupportCombinationContextEntity(
            elementId: RevitTypeConverter.ToElementIdValueObject(instance.Id),
            operationType: operationType,
            horizontalSteelDirection: supportDirection,
            position: centerPosition,
            horizontalSteelBoundingBox: currentBoundingBox,
            currentSupportedComponentBoundingBoxes: supportedComps);
    }
}
