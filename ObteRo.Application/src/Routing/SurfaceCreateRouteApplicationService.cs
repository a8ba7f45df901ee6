/*
 * Picks the end point of a bend route from a reference plane the user selects, as the end-point
 * step of the route creation flow in CreateRouteApplicationServiceBase. SelectEndPoint builds
 * candidate axes from the current component and gets a plane from the selector. It then computes
 * the end point either by aligning it to the surface or by offsetting it by the route length. In
 * offset mode with a preview selector set, the user chooses between a short and a long candidate;
 * without one, the domain service's single offset result is used. A null at any step ends the
 * selection with no end point.
 */
using ObteRo.Domain.Connector;
using ObteRo.Domain.Guideline;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Application.UnitOfWork;
using ObteRo.Domain.Face;

namespace ObteRo.Application.Routing;

/// <summary>
/// 基準面選択で経路終点を決めるベンド経路作成を管理するサービスクラスです。
/// </summary>
public class SurfaceCreateRouteApplicationService : CreateRouteApplicationServiceBase
{
    private readonly IReferencePlaneSelector _referencePlaneSelector;
    private readonly ReferencePlaneEndPointDomainService _referencePlaneEndPointDomainService;
    /// <summary>
    /// Optional and replaceable after construction; when it is null, offset mode skips the preview
    /// and takes the domain service's single result.
    /// </summary>
    private IRoutePreviewSelector? _routePreviewSelector;

    /// <summary>
    /// フリーベンド向けアプリケーションサービスを初期化します。
    /// </summary>
    public SurfaceCreateRouteApplicationService(
        IUnitOfWork unitOfWork,
        ICreateRouteGuidelinePort guidelinePort,
        SelectRoutingComponentApplicationService selectRoutingComponentService,
        IReferencePlaneSelector referencePlaneSelector,
        RoutingCoordinationApplicationService routingService,
        IRoutePreviewSelector? routePreviewSelector = null)
        : base(unitOfWork, guidelinePort, null, selectRoutingComponentService, routingService)
    {
        ArgumentNullException.ThrowIfNull(referencePlaneSelector);
        _referencePlaneSelector = referencePlaneSelector;
        _referencePlaneEndPointDomainService = new ReferencePlaneEndPointDomainService();
        _routePreviewSelector = routePreviewSelector;
    }

    /// <summary>
    /// フリーベンド候補の3Dプレビュー選択器を差し替えます。
    /// </summary>
    public void SetRoutePreviewSelector(IRoutePreviewSelector previewSelector)
    {
        _routePreviewSelector = previewSelector;
    }

    /// <summary>
    /// 基準面による終点選択を実行します。
    /// </summary>
    protected override EndPointSelectionValueObject? SelectEndPoint()
    {
        var startPoint = GetCurrentStartPoint();
        var connector = GetCurrentConnector();
        var connectionPoints = RoutingCoordinationService.ConnectionPoints;

        var component = RoutingCoordinationService.CurrentComponent
            ?? throw new InvalidOperationException("構成部材が選択されていません。");

        // Components that need orthogonal guidelines offer the three world axes; all other
        // components offer only their selected connector's direction, so the plane selector sees a
        // single axis.
        IReadOnlyList<DirectionValueObject> candidateAxes = component.RequiresOrthogonalGuidelines()
            ? new DirectionValueObject[] {
                new(1.0, 0.0, 0.0),
                new(0.0, 1.0, 0.0),
                new(0.0, 0.0, 1.0)
            }
            : new[] { component.SelectedConnector.Direction };

        var selectedPlane = _referencePlaneSelector.SelectPlane(candidateAxes);
        if (selectedPlane == null)
        {
            return null;
        }

        // UseDirectEndPoint chooses alignment to the plane; otherwise the end point is offset by
        // RouteLengthMm.
        var mode = UseDirectEndPoint
            ? ReferencePlaneEndPointMode.AlignToSurface
            : ReferencePlaneEndPointMode.Offset;

        var globalPoint = mode switch
        {
            ReferencePlaneEndPointMode.AlignToSurface =>
                _referencePlaneEndPointDomainService.CalculateByAlignToSurface(
                    startPoint,
                    connector,
                    selectedPlane,
                    connectionPoints),
            ReferencePlaneEndPointMode.Offset =>
                SelectOffsetEndPointWithLatestAllocationSetting(
                    startPoint,
                    connector,
                    selectedPlane,
                    connectionPoints,
                    RouteLengthMm),
            _ => throw new InvalidOperationException($"未対応のモード: {mode}")
        };

        // Either mode can yield no point, and then the selection ends before any direction is
        // resolved.
        if (globalPoint == null)
        {
            return null;
        }

        // The direction is resolved from the same inputs as the point, whichever mode produced the
        // point.
        var direction = _referencePlaneEndPointDomainService.ResolveDirection(
            startPoint,
            connector,
            selectedPlane,
            connectionPoints);
        return new EndPointSelectionValueObject(globalPoint, direction);
    }

    private PositionValueObject? SelectOffsetEndPointWithLatestAllocationSetting(
        PositionValueObject startPoint,
        ObteRo.Domain.Connector.ConnectorEntity connector,
        ObteRo.Domain.Face.FaceValueObject plane,
        IReadOnlyList<PositionValueObject> connectionPoints,
        double routeLengthMm)
    {
        // The current allocation flag is copied onto the shared coordination service right before
        // the offset is computed, so the calculation uses this service's latest setting.
        RoutingCoordinationService.IsRouteAllocationEnabled = IsRouteAllocationEnabled;
        return SelectOffsetEndPoint(startPoint, connector, plane, connectionPoints, routeLengthMm);
    }

    private PositionValueObject? SelectOffsetEndPoint(
        PositionValueObject startPoint,
        ObteRo.Domain.Connector.ConnectorEntity connector,
        ObteRo.Domain.Face.FaceValueObject plane,
        IReadOnlyList<PositionValueObject> connectionPoints,
        double routeLengthMm)
    {
        if (_routePreviewSelector == null)
        {
            // With no preview selector, the domain service's own offset choice is taken directly.
            return _referencePlaneEndPointDomainService.CalculateByOffset(
                startPoint,
                connector,
                plane,
                connectionPoints,
                routeLengthMm);
        }

        var candidates = _referencePlaneEndPointDomainService.CalculateOffsetCandidates(
            startPoint,
            connector,
            plane,
            connectionPoints,
            routeLengthMm);
        if (candidates == null)
        {
            return null;
        }

        // Without a short candidate there is nothing to choose between, so the long candidate is
        // taken without showing a preview.
        if (candidates.ShortCandidate == null)
        {
            return candidates.LongCandidate;
        }

        // Whatever point the preview selector returns becomes the end point, and a null from it
        // ends the selection in SelectEndPoint.
        return _routePreviewSelector.SelectFromPreview(startPoint, candidates);
    }
}
