/*
 * Stretches busduct runs toward a reference plane the user selects, supplying the direction step
 * that StretchRouteApplicationServiceBase asks for. For one duct, or for several grouped ducts, it
 * highlights the ducts and builds candidate stretch axes from the allowed axes. It then asks for a
 * reference plane and a base face, and computes the movement that brings the base face onto the
 * plane along the best candidate axis. With UseDirectEndPoint set, that movement is returned as
 * is; otherwise RouteLengthMm is subtracted from and added to its length to make short and long
 * options, chosen through an optional 3D preview. When a preview source setter is set, it gets the
 * stretch context before the options are resolved and has it cleared afterwards.
 */
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Guideline;
using ObteRo.Application.Notification;
using ObteRo.Application.UnitOfWork;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Face;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StretchRouting;
using ObteRo.Domain.Geometry;

namespace ObteRo.Application.Routing;

/// <summary>
/// 基準面選択と平面伸縮を利用してストレッチを実行するサービスクラスです。
/// </summary>
public class SurfaceStretchRouteApplicationService : StretchRouteApplicationServiceBase
{
    private readonly IReferencePlaneSelector _referencePlaneSelector;
    private readonly IBaseFaceSelector _baseFaceSelector;
    private readonly ReferencePlaneEndPointDomainService _referencePlaneEndPointDomainService;
    /// <summary>
    /// Both preview hooks are optional and set after construction; when either is null, its part of
    /// the preview is skipped.
    /// </summary>
    private IRoutePreviewSelector? _routePreviewSelector;
    private IStretchPreviewSourceSetter? _previewSourceSetter;

    /// <summary>
    /// 平面伸縮向けアプリケーションサービスを初期化します。
    /// </summary>
    public SurfaceStretchRouteApplicationService(
        IUnitOfWork unitOfWork,
        GuidelineApplicationService guidelineService,
        IRoutingComponentRepository routingComponentRepository,
        RoutingCoordinationApplicationService routingCoordinationService,
        BusductApplicationService busductApplicationService,
        ConnectorComponentApplicationService connectorComponentApplicationService,
        IReferencePlaneSelector referencePlaneSelector,
        IBaseFaceSelector baseFaceSelector,
        IStretchPathBuilder stretchPathBuilder,
        IStretchComponentRepository stretchComponentRepository,
        IStretchRouteCreator stretchRouteCreator,
        IDuctRepository ductRepository,
        IConnectorRepository connectorRepository,
        INotificationService notificationService)
        : base(
            unitOfWork,
            guidelineService,
            routingComponentRepository,
            routingCoordinationService,
            busductApplicationService,
            connectorComponentApplicationService,
            stretchPathBuilder,
            stretchComponentRepository,
            stretchRouteCreator,
            ductRepository,
            connectorRepository,
            notificationService)
    {
        ArgumentNullException.ThrowIfNull(referencePlaneSelector);
        ArgumentNullException.ThrowIfNull(baseFaceSelector);
        _referencePlaneSelector = referencePlaneSelector;
        _baseFaceSelector = baseFaceSelector;
        _referencePlaneEndPointDomainService = new ReferencePlaneEndPointDomainService();
    }

    /// <summary>
    /// ダクト延長方向の3Dプレビュー選択器を差し替えます。
    /// </summary>
    public void SetRoutePreviewSelector(IRoutePreviewSelector previewSelector)
    {
        _routePreviewSelector = previewSelector;
    }

    /// <summary>
    /// 3D プレビューに渡す接続元コネクタ先読みコールバックを設定します。
    /// </summary>
    public void SetPreviewSourceSetter(IStretchPreviewSourceSetter previewSourceSetter)
    {
        _previewSourceSetter = previewSourceSetter;
    }

    /// <summary>
    /// 単一ダクト伸縮方向を決定します。
    /// </summary>
    protected override DirectionValueObject? SelectDirectionForSingleDuct(RoutingBusductEntity ductEntity, ObteRo.Domain.Instance.PositionValueObject guidelineBasePoint, ConnectorComponentEntityBase upstreamComponent, ConnectorComponentEntityBase downstreamComponent)
    {
        // The highlight is applied before any selection and restored in finally, so it is undone
        // whether selection returns a direction, returns null or throws.
        _baseFaceSelector.ApplyHighlight(new[] { ductEntity });
        try
        {
            return SelectDirectionForSingleDuctCore(ductEntity, upstreamComponent, downstreamComponent);
        }
        finally
        {
            _baseFaceSelector.RestoreHighlight();
        }
    }

    private DirectionValueObject? SelectDirectionForSingleDuctCore(RoutingBusductEntity ductEntity, ConnectorComponentEntityBase upstreamComponent, ConnectorComponentEntityBase downstreamComponent)
    {
        // Which axes may stretch depends on the upstream and downstream components together.
        var (allowXAxis, allowYAxis) = AxisCalculationService.CalculateAllowedAxes(upstreamComponent, downstreamComponent);
        var secondaryConnector = upstreamComponent.SecondaryConnector;
        var secondaryXAxis = secondaryConnector.PlaneNormal;
        // Candidate X is the upstream secondary connector's plane normal, and Y is its direction
        // crossed with that normal, so Y is perpendicular to both.
        var secondaryYAxis = secondaryConnector.Direction.CrossProduct(secondaryXAxis);

        var candidateAxes = new List<DirectionValueObject>();
        if (allowXAxis) candidateAxes.Add(secondaryXAxis);
        if (allowYAxis) candidateAxes.Add(secondaryYAxis);

        if (candidateAxes.Count == 0)
        {
            // ストレッチ可能な軸がない場合はエラー。
            NotificationService.Show("エラー", "ストレッチ可能な軸がありません。");
            return null;
        }

        // The plane is chosen before the base face; a null from either selector ends the stretch
        // without a message.
        var plane = _referencePlaneSelector.SelectPlane(candidateAxes);
        if (plane == null)
        {
            return null;
        }

        var baseFace = _baseFaceSelector.SelectBaseFace(new[] { ductEntity }, candidateAxes);
        if (baseFace == null)
        {
            return null;
        }

        // Movement runs from the base face origin to the plane along one candidate axis; null
        // means every candidate lies parallel to the plane.
        var movement = CalculateMovementToPlane(baseFace.Origin, plane, candidateAxes);
        if (movement == null)
        {
            // 軸がストレッチ可能な方向にない場合はエラー。
            NotificationService.Show("エラー", "ストレッチ可能な軸がありません。");
            return null;
        }

        // With UseDirectEndPoint the raw movement onto the plane is returned; otherwise the route
        // length acts as an offset from the plane.
        if (!UseDirectEndPoint)
        {
            // RouteLengthMm is divided by millimetres per foot so that it can be subtracted from
            // and added to the movement length below.
            var targetLengthInFeet = RouteLengthMm / UnitConstants.MmPerFt;
            // A zero route length, or a base face already on the plane, skips the offset step and
            // returns the movement unchanged.
            if (targetLengthInFeet > 1e-9 && movement.Magnitude() > 1e-9)
            {
                var orthogonalDirection = movement.Normalize();
                var plusMinusLength = movement.Magnitude();
                if (_previewSourceSetter != null)
                {
                    var upstreamStretchComponents = StretchComponentRepository
                        .GetRequiredConnectorComponentsForStretch(ductEntity, true);
                    var downstreamStretchComponents = StretchComponentRepository
                        .GetRequiredConnectorComponentsForStretch(ductEntity, false);
                    // The last upstream stretch component's secondary connector is given to the
                    // preview as the source.
                    _previewSourceSetter.SetSourceConnector(upstreamStretchComponents[^1].SecondaryConnector);
                    _previewSourceSetter.SetStretchContext(upstreamStretchComponents, downstreamStretchComponents);
                }

                // Example at 304.8 mm per foot: a 10 ft movement with RouteLengthMm 914.4 (3 ft)
                // gives shortLen 7 and longLen 13, i.e. stopping 3 ft before the plane or going 3
                // ft past it along the same direction.
                var shortLen = plusMinusLength - targetLengthInFeet;
                var longLen = plusMinusLength + targetLengthInFeet;

                // The preview is offered only while the short option is positive; if the route
                // length reaches or passes the distance to the plane, only the long option
                // remains.
                if (_routePreviewSelector != null && shortLen > 1e-9)
                {
                    // Both candidates start from the upstream secondary connector origin, while
                    // their distances were measured from the base face.
                    var startPoint = secondaryConnector.Origin;
                    var shortPt = startPoint.MoveInDirection(orthogonalDirection, shortLen);
                    var longPt = startPoint.MoveInDirection(orthogonalDirection, longLen);
                    var candidates = new OffsetCandidatesValueObject(longPt, shortPt);
                    // The long point goes first and the short point second; the stretch context is
                    // cleared before the null check, so cancelling the preview does not leave it
                    // set.
                    var preview = _routePreviewSelector.SelectFromPreview(startPoint, candidates);
                    _previewSourceSetter?.ClearStretchContext();
                    if (preview == null) return null;
                    // The chosen point minus the start point is returned, so the vector carries
                    // the stretch length as well as its direction.
                    return new DirectionValueObject(preview.X - startPoint.X, preview.Y - startPoint.Y, preview.Z - startPoint.Z);
                }
                // Without a preview the short length is preferred; e.g. shortLen −2 with longLen 8
                // falls back to 8 along the movement direction.
                _previewSourceSetter?.ClearStretchContext();
                var effectiveLen = shortLen > 1e-9 ? shortLen : longLen;
                return new DirectionValueObject(orthogonalDirection.X * effectiveLen, orthogonalDirection.Y * effectiveLen, orthogonalDirection.Z * effectiveLen);
            }
        }

        // Reached when UseDirectEndPoint is set or when either length is zero; the movement then
        // reaches the plane exactly.
        return movement;
    }

    /// <summary>
    /// 複数ダクト伸縮方向を決定します。
    /// </summary>
    protected override DirectionValueObject? SelectDirectionForMultipleDucts(
        IReadOnlyList<RoutingBusductEntity> ducts,
        IReadOnlyList<IReadOnlyList<RoutingBusductEntity>> groupedDucts,
        ConnectorComponentEntityBase upstreamComponent,
        ConnectorComponentEntityBase downstreamComponent)
    {
        // The same highlight-and-restore wrapper as the single-duct case, applied over all
        // selected ducts.
        _baseFaceSelector.ApplyHighlight(ducts);
        try
        {
            return SelectDirectionForMultipleDuctsCore(ducts, groupedDucts, upstreamComponent, downstreamComponent);
        }
        finally
        {
            _baseFaceSelector.RestoreHighlight();
        }
    }

    // 複数ダクト伸縮の方向計算本体。
    private DirectionValueObject? SelectDirectionForMultipleDuctsCore(
        IReadOnlyList<RoutingBusductEntity> ducts,
        IReadOnlyList<IReadOnlyList<RoutingBusductEntity>> groupedDucts,
        ConnectorComponentEntityBase upstreamComponent,
        ConnectorComponentEntityBase downstreamComponent)
    {
        // An empty group list, or an empty first group, gives no direction and shows no message.
        if (groupedDucts.Count == 0 || groupedDucts[0].Count == 0)
        {
            return null;
        }

        // The first duct of the first group and the last duct of the last group bound the whole
        // run, and feed the upstream and downstream stretch component lookups below.
        var firstDuct = groupedDucts[0][0];
        var lastGroup = groupedDucts[^1];
        var lastDuct = lastGroup[^1];

        var (allowXAxis, allowYAxis) = AxisCalculationService.CalculateAllowedAxes(upstreamComponent, downstreamComponent);

        // Unlike the single-duct case, axes come from each group's duct coordinate system, and
        // parallel duplicates are dropped.
        var candidateAxes = CollectCandidateAxesForGroups(groupedDucts, allowXAxis, allowYAxis);
        if (candidateAxes.Count == 0)
        {
            NotificationService.Show("エラー", "ストレッチ可能な軸がありません。");
            return null;
        }

        // The upstream secondary connector origin is the start point for the preview candidates,
        // as in the single-duct case.
        var secondaryConnector = upstreamComponent.SecondaryConnector;

        var plane = _referencePlaneSelector.SelectPlane(candidateAxes);
        if (plane == null)
        {
            return null;
        }

        var baseFace = _baseFaceSelector.SelectBaseFace(ducts, candidateAxes);
        if (baseFace == null)
        {
            return null;
        }

        var movement = CalculateMovementToPlane(baseFace.Origin, plane, candidateAxes);
        if (movement == null)
        {
            NotificationService.Show("エラー", "ストレッチ可能な軸がありません。");
            return null;
        }

        if (!UseDirectEndPoint)
        {
            var targetLengthInFeet = RouteLengthMm / UnitConstants.MmPerFt;
            if (targetLengthInFeet > 1e-9 && movement.Magnitude() > 1e-9)
            {
                var orthogonalDirection = movement.Normalize();
                var plusMinusLength = movement.Magnitude();
                if (_previewSourceSetter != null)
                {
                    var upstreamStretchComponents = StretchComponentRepository
                        .GetRequiredConnectorComponentsForStretch(firstDuct, true);
                    var downstreamStretchComponents = StretchComponentRepository
                        .GetRequiredConnectorComponentsForStretch(lastDuct, false);
                    _previewSourceSetter.SetSourceConnector(upstreamStretchComponents[^1].SecondaryConnector);
                    _previewSourceSetter.SetStretchContext(upstreamStretchComponents, downstreamStretchComponents);
                }

                // The short and long split, the preview and the fallback work as in the
                // single-duct case.
                var shortLen = plusMinusLength - targetLengthInFeet;
                var longLen = plusMinusLength + targetLengthInFeet;

                if (_routePreviewSelector != null && shortLen > 1e-9)
                {
                    var startPoint = secondaryConnector.Origin;
                    var shortPt = startPoint.MoveInDirection(orthogonalDirection, shortLen);
                    var longPt = startPoint.MoveInDirection(orthogonalDirection, longLen);
                    var candidates = new OffsetCandidatesValueObject(longPt, shortPt);
                    var preview = _routePreviewSelector.SelectFromPreview(startPoint, candidates);
                    _previewSourceSetter?.ClearStretchContext();
                    if (preview == null) return null;
                    return new DirectionValueObject(preview.X - startPoint.X, preview.Y - startPoint.Y, preview.Z - startPoint.Z);
                }
                _previewSourceSetter?.ClearStretchContext();
                var effectiveLen = shortLen > 1e-9 ? shortLen : longLen;
                return new DirectionValueObject(orthogonalDirection.X * effectiveLen, orthogonalDirection.Y * effectiveLen, orthogonalDirection.Z * effectiveLen);
            }
        }

        return movement;
    }

    /// <summary>
    /// 基準面までの移動量を計算します。
    /// </summary>
    private static DirectionValueObject? CalculateMovementToPlane(PositionValueObject baseFacePoint, FaceValueObject plane, IReadOnlyList<DirectionValueObject> candidateAxes)
    {
        // With no candidates there is no axis to move along.
        if (candidateAxes.Count == 0)
        {
            return null;
        }

        // lengthToPlane is the signed distance from the base face point to the plane along the
        // unit normal; it is positive when the plane lies on the side the normal points to.
        var normalTarget = plane.Normal.Normalize();
        var lengthToPlane = normalTarget.X * (plane.Origin.X - baseFacePoint.X) +
                            normalTarget.Y * (plane.Origin.Y - baseFacePoint.Y) +
                            normalTarget.Z * (plane.Origin.Z - baseFacePoint.Z);

        // A point already on the plane gives a zero vector rather than null, so callers still
        // receive a movement, only of zero length.
        if (Math.Abs(lengthToPlane) < 1e-9)
        {
            return new DirectionValueObject(0, 0, 0);
        }

        var orderedCandidates = new List<DirectionValueObject>();
        // Axes are tried in order of how closely they line up with the plane normal, so the first
        // usable one gives the shortest move onto the plane.
        orderedCandidates.AddRange(candidateAxes.OrderByDescending(axis => Math.Abs(normalTarget.DotProduct(axis))));

        foreach (var candidate in orderedCandidates)
        {
            var denominator = normalTarget.DotProduct(candidate);
            // An axis lying parallel to the plane never reaches it and is skipped.
            if (Math.Abs(denominator) < 1e-9)
            {
                continue;
            }

            // t scales the axis so that its part along the normal equals lengthToPlane; e.g. a
            // distance of 6 with normal (0,0,1) and axis (0,0.6,0.8) gives t 7.5 and a movement of
            // (0,4.5,6).
            var t = lengthToPlane / denominator;
            return new DirectionValueObject(
                candidate.X * t,
                candidate.Y * t,
                candidate.Z * t);
        }

        // Null only when every candidate is parallel to the plane.
        return null;
    }

    /// <summary>
    /// 複数ダクトから候補軸を収集します。
    /// </summary>
    private static List<DirectionValueObject> CollectCandidateAxesForGroups(
        IReadOnlyList<IReadOnlyList<RoutingBusductEntity>> groupedDucts, bool allowXAxis, bool allowYAxis)
    {
        // Axes are taken from the first duct of each non-empty group; the other ducts in a group
        // are not examined.
        var axes = new List<DirectionValueObject>();

        foreach (var group in groupedDucts)
        {
            if (group.Count == 0) continue;
            var (xAxis, yAxis, _) = GetDuctLocalCoordinateSystem(group[0]);
            if (allowXAxis) AddIfNotParallel(axes, xAxis);
            if (allowYAxis) AddIfNotParallel(axes, yAxis);
        }

        return axes;
    }

    /// <summary>
    /// 平行でない場合のみ候補方向を追加します。
    /// </summary>
    private static void AddIfNotParallel(List<DirectionValueObject> axes, DirectionValueObject candidate)
    {
        // A candidate parallel to any axis already collected is dropped, so for that direction the
        // earliest group's axis is kept.
        foreach (var existing in axes)
        {
            if (existing.IsParallelTo(candidate))
                return;
        }
        axes.Add(candidate);
    }
}
