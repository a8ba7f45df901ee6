/*
 * Drives free placement of seismic supports. Each pass picks a point on one of the scope
 * components and builds a new support at it with the current selection's operation type. It sizes
 * the support from the busduct section at that point, saves it, and then runs vertical steel
 * adjustment for the saved support. The definition and field options are re-read from the
 * providers on every pass, and the selection is rebuilt only when their signature changes. The
 * loop ends on cancellation or a null pick and returns the placed, adjusted and missing-ceiling
 * ids it collected.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Domain.SystemComponent;

namespace ObteRo.Application.Support;

/// <summary>
/// 自由配置ユースケースのアプリケーションサービスです。
/// </summary>
public sealed class SeismicSupportFreePlacementApplicationService
{
    private readonly ISupportComponentPickSelector _pickSelector;
    private readonly ISupportRepository _supportRepository;
    private readonly IBusductSectionDimensionSelector _busductSectionDimensionSelector;
    private readonly ISeismicSupportVerticalSteelAdjustmentApplicationService _verticalSteelAdjustmentService;

    /// <summary>
    /// SeismicSupportFreePlacementApplicationService を初期化します。
    /// </summary>
    public SeismicSupportFreePlacementApplicationService(
        ISupportComponentPickSelector pickSelector,
        ISupportRepository supportRepository,
        IBusductSectionDimensionSelector busductSectionDimensionSelector,
        ISeismicSupportVerticalSteelAdjustmentApplicationService verticalSteelAdjustmentService)
    {
        ArgumentNullException.ThrowIfNull(pickSelector);
        ArgumentNullException.ThrowIfNull(supportRepository);
        ArgumentNullException.ThrowIfNull(busductSectionDimensionSelector);
        ArgumentNullException.ThrowIfNull(verticalSteelAdjustmentService);

        _pickSelector = pickSelector;
        _supportRepository = supportRepository;
        _busductSectionDimensionSelector = busductSectionDimensionSelector;
        _verticalSteelAdjustmentService = verticalSteelAdjustmentService;
    }

    /// <summary>
    /// 配置対象の構成部材一覧から次の配置状態を取得します。
    /// </summary>
    public SupportEntity? SelectNextPoint(
        IReadOnlyList<SeismicSystemComponentEntity> scopeComponents)
    {
        // An empty scope is an error here, while a null from the pick selector means the user
        // stopped picking.
        ArgumentNullException.ThrowIfNull(scopeComponents);

        if (scopeComponents.Count == 0)
        {
            throw new InvalidOperationException("配置対象の構成部材が存在しません。");
        }

        return _pickSelector.PickForPlacement(scopeComponents);
    }

    /// <summary>
    /// 支持材定義と選択済みフィールドから支持材の配置状態を作成します。
    /// </summary>
    public static SupportStructureSelectionValueObject CreateSelection(
        SupportStructureDefinitionValueObject supportDefinition,
        IReadOnlyDictionary<string, string> selectedFieldOptions)
    {
        ArgumentNullException.ThrowIfNull(supportDefinition);
        // Only the definition is checked here, and the options dictionary is passed straight to
        // the factory.
        return SupportStructureSelectionValueObject.CreateFromDefinition(supportDefinition, selectedFieldOptions);
    }

    /// <summary>
    /// 連続選択と配置を、ユーザーのキャンセルで終了するまで繰り返し実行します。
    /// </summary>
    public (
        IReadOnlyList<ElementIdValueObject> PlacedSupportIds,
        IReadOnlyList<ElementIdValueObject> AdjustedVerticalSteelIds,
        IReadOnlyList<ElementIdValueObject> MissingCeilingSupportIds) ExecutePlacementLoop(
        IReadOnlyList<SeismicSystemComponentEntity> scopeComponents,
        SupportStructureSelectionValueObject initialSelection,
        Func<SupportStructureDefinitionValueObject> supportDefinitionProvider,
        Func<IReadOnlyDictionary<string, string>> selectedFieldOptionsProvider,
        Action<string> notifyValidationMessage,
        Action? onStepCompleted = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scopeComponents);
        ArgumentNullException.ThrowIfNull(initialSelection);
        ArgumentNullException.ThrowIfNull(supportDefinitionProvider);
        ArgumentNullException.ThrowIfNull(selectedFieldOptionsProvider);
        ArgumentNullException.ThrowIfNull(notifyValidationMessage);

        if (scopeComponents.Count == 0)
        {
            throw new InvalidOperationException("配置対象の構成部材が存在しません。");
        }

        // The given selection stays in use until the providers report a different signature,
        // because the starting signature comes from the providers and not from this selection.
        var currentSelection = initialSelection;
        var initialSupportDefinition = supportDefinitionProvider();
        var initialSelectedFieldOptions = selectedFieldOptionsProvider();
        // The signature is a string compared ordinally, so any change in definition or options
        // that alters the string triggers a rebuild.
        var lastSelectionSignature = SupportStructureSelectionHelper.BuildSelectionSignature(
            initialSupportDefinition,
            initialSelectedFieldOptions);
        var placedSupportIds = new List<ElementIdValueObject>();
        var adjustedVerticalSteelIds = new List<ElementIdValueObject>();
        var missingCeilingSupportIds = new List<ElementIdValueObject>();

        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // The scope-count check in SelectNextPoint runs again each pass, although it was
            // already checked above.
            SupportEntity? support = SelectNextPoint(scopeComponents);
            if (support is null)
            {
                break;
            }

            // The providers are read after the pick, so a change the user makes during picking
            // applies to this placement.
            var latestSupportDefinition = supportDefinitionProvider();
            var latestSelectedFieldOptions = selectedFieldOptionsProvider();
            var latestSelectionSignature = SupportStructureSelectionHelper.BuildSelectionSignature(
                latestSupportDefinition,
                latestSelectedFieldOptions);

            // When the rebuild fails, the message is shown and the picked point is dropped. The
            // stored signature is not updated, so the rebuild is tried again on the next pass.
            if (!string.Equals(latestSelectionSignature, lastSelectionSignature, StringComparison.Ordinal))
            {
                try
                {
                    // A null definition raises ArgumentNullException, which is an
                    // ArgumentException and so is caught below like the other validation failures.
                    ArgumentNullException.ThrowIfNull(latestSupportDefinition);

                    currentSelection = SupportStructureSelectionValueObject.CreateFromDefinition(
                        latestSupportDefinition,
                        latestSelectedFieldOptions);

                    lastSelectionSignature = latestSelectionSignature;
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
                {
                    notifyValidationMessage(exception.Message);
                    continue;
                }
            }

            // This check is outside the try block, so a pick without a component or point ends the
            // whole loop with an exception.
            if (support.ComponentId is null || support.PlacementPoint is null)
            {
                throw new InvalidOperationException("配置前の支持材エンティティに配置先情報がありません。");
            }

            // A new entity is built from the picked point rather than saving the picked one, so it
            // carries the operation type of the current selection.
            var supportForPlacement = SupportEntity.CreateForPlacementAs(
                currentSelection.SupportShape.OperationType,
                support.ComponentId,
                support.PlacementPoint);

            var sectionDimension = _busductSectionDimensionSelector.GetSectionDimension(
                support.ComponentId,
                support.PlacementPoint);

            // The layout direction, width and height of the section at the pick point set the
            // support's operation lengths before it is saved.
            supportForPlacement.DetermineOperationLengths(
                sectionDimension.LayoutDirection,
                sectionDimension.Width,
                sectionDimension.Height);

            var placedSupportId = _supportRepository.Save(
                supportForPlacement,
                currentSelection);

            placedSupportIds.Add(placedSupportId);

            // Adjustment runs once per placed support, with its id in a one-element list.
            var adjustmentResult = _verticalSteelAdjustmentService.ExecuteAdjustmentForSupports(
                [placedSupportId]);

            // Applied ids go to the adjusted list and unapplied ids to the missing-ceiling list,
            // so each placement can add to both.
            adjustedVerticalSteelIds.AddRange(adjustmentResult.AppliedIds);
            missingCeilingSupportIds.AddRange(adjustmentResult.UnappliedIds);

            onStepCompleted?.Invoke();
        }

        // The lists hold every id from the loop in order. They are empty if the user cancels
        // before the first placement.
        return (placedSupportIds, adjustedVerticalSteelIds, missingCeilingSupportIds);
    }
}
