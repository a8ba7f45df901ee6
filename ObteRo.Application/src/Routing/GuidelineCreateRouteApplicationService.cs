/*
 * Supplies the guideline-based end-point selection for the shared route-creation loop. The user
 * picks a point on one of the current guidelines. The end point is then computed along that
 * guideline's direction, either at the picked position or at RouteLengthMm, depending on
 * UseDirectEndPoint. The hooks keep the preview dimensions and orientation in step with the
 * current component and connector, and reset them when guidelines are cleared.
 */
using ObteRo.Application.UnitOfWork;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Guideline;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;

namespace ObteRo.Application.Routing;

/// <summary>
/// CreateRoute Application層サービス
/// </summary>
public class GuidelineCreateRouteApplicationService : CreateRouteApplicationServiceBase
{
    private readonly IGuidelinePointSelector _guidelinePointSelector;
    private readonly GuidelineEndPointDomainService _guidelineEndPointDomainService;

    /// <summary>
    /// GuidelineCreateRouteApplicationServiceのコンストラクタ
    /// </summary>
    /// <param name="unitOfWork">トランザクション管理</param>
    /// <param name="guidelinePort">ガイドライン作成ポート</param>
    /// <param name="guidelinePreviewSettings">ガイドラインプレビュー設定ポート</param>
    /// <param name="selectRoutingComponentService">構成部材選択サービス</param>
    /// <param name="guidelinePointSelector">ガイドライン点選択サービス</param>
    /// <param name="routingService">ルート作成サービス</param>
    public GuidelineCreateRouteApplicationService(
        IUnitOfWork unitOfWork,
        ICreateRouteGuidelinePort guidelinePort,
        IGuidelinePreviewPort guidelinePreviewSettings,
        SelectRoutingComponentApplicationService selectRoutingComponentService,
        IGuidelinePointSelector guidelinePointSelector,
        RoutingCoordinationApplicationService routingService)
        : base(unitOfWork, guidelinePort, guidelinePreviewSettings, selectRoutingComponentService, routingService)
    {
        ArgumentNullException.ThrowIfNull(guidelinePointSelector);
        // Every hook in this class uses GuidelinePreviewSettings, so a null preview port is
        // rejected here at construction rather than when a hook runs.
        ArgumentNullException.ThrowIfNull(guidelinePreviewSettings);

        _guidelinePointSelector = guidelinePointSelector;
        // The domain service is created per instance rather than injected.
        _guidelineEndPointDomainService = new GuidelineEndPointDomainService();
    }

    // ==================== GuidelineCreateRound固有の処理 ====================

    /// <summary>
    /// ガイドラインを使用してエンドポイントを選択
    /// </summary>
    /// <returns>選択結果（方向情報を含む）</returns>
    protected override EndPointSelectionValueObject SelectEndPoint()
    {
        // The start point is read before the user picks, from the current source connector or the
        // first connection point.
        var startPoint = GetCurrentStartPoint();
        var guidelineSelect = _guidelinePointSelector.SelectPointWithGuideline(CurrentGuidelines);

        // キャンセルされた場合はnullを返す
        if (!guidelineSelect.HasValue)
        {
            // Returning null ends the base loop and finishes the session.
            return null;
        }

        var (actualEndPoint, selectedGuideline) = guidelineSelect.Value;

        // When UseDirectEndPoint is true (its default before a getter is stored), the picked
        // position is used. When it is false, the length comes from RouteLengthMm.
        var mode = UseDirectEndPoint ? GuidelineEndPointMode.SelectedPosition : GuidelineEndPointMode.SpecifiedLength;
        var normalizedEndPoint = mode switch
        {
            GuidelineEndPointMode.SelectedPosition =>
                _guidelineEndPointDomainService.CalculateByGuidelineDirection(
                    startPoint,
                    actualEndPoint,
                    selectedGuideline.Direction),
            GuidelineEndPointMode.SpecifiedLength =>
                _guidelineEndPointDomainService.CalculateByGuidelineDirectionAndSpecifiedLength(
                    startPoint,
                    actualEndPoint,
                    selectedGuideline.Direction,
                    RouteLengthMm),
            _ => throw new InvalidOperationException($"未対応のモード: {mode}")
        };

        // 方向情報を計算（ガイドライン方向基準）
        var knownDirection = _guidelineEndPointDomainService.ResolveSignedGuidelineDirection(
            startPoint,
            actualEndPoint,
            selectedGuideline.Direction);

        // The direction is computed from the raw picked point, not the normalized end point, and
        // both are carried in the selection.
        return new EndPointSelectionValueObject(normalizedEndPoint, knownDirection);
    }

    /// <inheritdoc/>
    protected override void OnComponentSelected(IRoutingComponent component)
    {
        ArgumentNullException.ThrowIfNull(component);

        // On first selection, the orientation comes from the component's own selected connector.
        GuidelinePreviewSettings.SetPreviewDimensionsFromComponent(component.Id);
        GuidelinePreviewSettings.SetPreviewOrientation(
            component.SelectedConnector.Direction,
            component.SelectedConnector.PlaneNormal);
    }

    /// <inheritdoc/>
    protected override void OnBeforeGuidelinesUpdated(PositionValueObject actualEndPoint)
    {
        ArgumentNullException.ThrowIfNull(actualEndPoint);

        // After a segment, the current component and connector come from the coordination service,
        // so the orientation follows the new source connector. A missing one throws, and Execute
        // rolls back.
        var component = GetCurrentComponent();
        var connector = GetCurrentConnector();
        GuidelinePreviewSettings.SetPreviewDimensionsFromComponent(component.Id);
        GuidelinePreviewSettings.SetPreviewOrientation(
            connector.Direction,
            connector.PlaneNormal);
    }

    /// <inheritdoc/>
    protected override void OnBeforeGuidelinesCleared()
    {
        // This runs inside the base's clearing operation, before the guidelines are removed.
        GuidelinePreviewSettings.ResetPreviewDimensions();
        GuidelinePreviewSettings.ResetPreviewOrientation();
    }
}
