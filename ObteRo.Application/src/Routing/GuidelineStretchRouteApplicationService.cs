/*
 * Picks a routing direction for busduct stretches by building guidelines around the ducts and
 * letting a point selector choose a point on them. The upstream and downstream components decide
 * which guidelines may exist: one along the duct's local X axis, one along its local Y axis, each
 * paired with local Z. For a single duct, the chosen point becomes an offset from the supplied
 * base point. For grouped ducts, each guideline is mapped to its group's midpoint, and the chosen
 * guideline's direction is signed and scaled by where the point lies along it. Guidelines are
 * built inside a unit-of-work operation named "CreateGuidelines" before any selection, and a null
 * result means no direction was chosen.
 */
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Guideline;
using ObteRo.Application.Notification;
using ObteRo.Application.UnitOfWork;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Guideline;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.StretchRouting;
using ObteRo.Domain.Geometry;

namespace ObteRo.Application.Routing;

public class GuidelineStretchRouteApplicationService : StretchRouteApplicationServiceBase
{
    /// <summary>
    /// Supplies the chosen point, or the chosen point plus its guideline, and is the only
    /// dependency this class adds to the base.
    /// </summary>
    private readonly IGuidelinePointSelector _guidelinePointSelector;

    public GuidelineStretchRouteApplicationService(
        IUnitOfWork unitOfWork,
        GuidelineApplicationService guidelineService,
        IRoutingComponentRepository routingComponentRepository,
        RoutingCoordinationApplicationService routingCoordinationService,
        BusductApplicationService busductApplicationService,
        ConnectorComponentApplicationService connectorComponentApplicationService,
        IGuidelinePointSelector guidelinePointSelector,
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
        // Rejects a missing selector when the service is constructed, so a null does not surface
        // later during a selection.
        ArgumentNullException.ThrowIfNull(guidelinePointSelector);

        _guidelinePointSelector = guidelinePointSelector;
    }

    /// <summary>
    /// 単一ダクトに対してガイドラインを作成し、方向を選択する
    /// </summary>
    protected override DirectionValueObject? SelectDirectionForSingleDuct(
        RoutingBusductEntity ductEntity,
        PositionValueObject guidelineBasePoint,
        ConnectorComponentEntityBase upstreamComponent,
        ConnectorComponentEntityBase downstreamComponent)
    {
        // 単一ダクトの場合、CreateGuidelineForSingleDuctを使用してガイドラインを作成
        var guidelines = UnitOfWork.Execute("CreateGuidelines", () =>
        {
            // Returns an empty list rather than null when neither axis is allowed, which the count
            // check below relies on.
            return CreateGuidelineForSingleDuct(ductEntity, upstreamComponent, downstreamComponent);
        });

        if (guidelines.Count == 0)
        {
            return null;
        }

        // ガイドライン上の点を選択
        var endPoint = _guidelinePointSelector.SelectPoint(guidelines);
        // A null point from the selector ends the selection with no direction.
        if (endPoint == null)
        {
            return null;
        }

        // Direction値オブジェクトに変換して返却
        var resolvedEndPoint = UseDirectEndPoint
            ? endPoint
            : CalculateEndPointByLength(guidelineBasePoint, endPoint, RouteLengthMm);
        // The result is the raw offset and is not normalised, so its length carries the distance.
        // For example, base (0,0,0) and a resolved end point (3,0,0) give (3,0,0).
        return new DirectionValueObject(
            resolvedEndPoint.X - guidelineBasePoint.X,
            resolvedEndPoint.Y - guidelineBasePoint.Y,
            resolvedEndPoint.Z - guidelineBasePoint.Z);
    }

    /// <summary>
    /// 複数のダクトに対してガイドラインを作成し、方向を選択する
    /// </summary>
    protected override DirectionValueObject? SelectDirectionForMultipleDucts(
        IReadOnlyList<RoutingBusductEntity> ducts,
        IReadOnlyList<IReadOnlyList<RoutingBusductEntity>> groupedDucts,
        ConnectorComponentEntityBase upstreamComponent,
        ConnectorComponentEntityBase downstreamComponent)
    {
        // 各グループのガイドラインを作成し、クリック点を選択
        var guidelineMap = UnitOfWork.Execute("CreateGuidelines", () =>
        {
            // Yields null when there are no groups or no allowed axis, and otherwise a possibly
            // empty map.
            return CreateGuidelinesForGroupedDucts(
                groupedDucts,
                upstreamComponent,
                downstreamComponent);
        });

        if (guidelineMap == null)
        {
            return null;
        }

        // ガイドライン上の点を選択
        var guidelines = guidelineMap.Keys.ToArray();
        // The selector sees the guidelines of every group at once and reports which one the point
        // was taken from.
        var pointWithGuideline = _guidelinePointSelector.SelectPointWithGuideline(guidelines);

        if (!pointWithGuideline.HasValue)
        {
            return null;
        }

        var (selectedPoint, selectedGuideline) = pointWithGuideline.Value;

        // 選択されたガイドラインに対応するダクトのbasePointを取得
        if (!guidelineMap.TryGetValue(selectedGuideline, out var guidelineData))
        {
            // The lookup depends on the returned guideline matching one of the map keys under
            // GuidelineEntity's equality; if none matches, no direction is produced.
            return null;
        }

        // The group midpoint, not the base point of the calling stretch, is the origin for the
        // projection below.
        var guidelineBasePoint = guidelineData.BasePoint;

        // ガイドライン方向と同じ方向成分を計算
        var guidelineDirection = selectedGuideline.Direction;
        // This is the dot product of the point's offset from the group midpoint with the guideline
        // direction. It gives the point's signed position along the guideline when the direction
        // has unit length. For example, midpoint (0,0,0), point (2,5,0) and direction (1,0,0) give
        // 2, so the sideways offset of 5 is ignored.
        var clickPointDirectionComponent =
            (selectedPoint.X - guidelineBasePoint.X) * guidelineDirection.X +
            (selectedPoint.Y - guidelineBasePoint.Y) * guidelineDirection.Y +
            (selectedPoint.Z - guidelineBasePoint.Z) * guidelineDirection.Z;

        // クリック点がガイドラインの反対側にある場合（方向成分が負の場合）、方向を逆にする
        double directionSign = clickPointDirectionComponent >= 0 ? 1.0 : -1.0;

        // In direct mode the projection's magnitude is the distance; otherwise RouteLengthMm is
        // converted with UnitConstants.MmPerFt. Continuing the example, a projection of -2 gives
        // sign -1, so direct mode returns (-2,0,0).
        double endPointDistance = UseDirectEndPoint ? Math.Abs(clickPointDirectionComponent) : RouteLengthMm / UnitConstants.MmPerFt;

        // クリックされた点への方向を計算
        return new DirectionValueObject(
            guidelineDirection.X * directionSign * endPointDistance,
            guidelineDirection.Y * directionSign * endPointDistance,
            guidelineDirection.Z * directionSign * endPointDistance);
    }

    /// <summary>
    /// 単一ダクトに対してガイドラインを作成する
    /// </summary>
    private IReadOnlyList<GuidelineEntity> CreateGuidelineForSingleDuct(
        RoutingBusductEntity duct,
        ConnectorComponentEntityBase upstreamComponent,
        ConnectorComponentEntityBase downstreamComponent)
    {
        // 上流側構築物と下流側構築物の感知判断
        var (allowXAxis, allowYAxis) = AxisCalculationService.CalculateAllowedAxes(upstreamComponent, downstreamComponent);

        // 上流と下流の両方が制限される場合は、何も作成しない
        if (!allowXAxis && !allowYAxis)
        {
            // Returns an empty list rather than null, unlike the grouped path, so the caller
            // checks Count.
            return Array.Empty<GuidelineEntity>();
        }

        // ダクトの中点を取得
        var guidelineBasePoint = CalculateDuctMidPoint(duct);

        // ダクトのローカル座標系を取得
        var localCoordinateSystem = GetDuctLocalCoordinateSystem(duct);

        // ローカル座標系からローカル軸の単位ベクトルを取得
        var localXDirection = localCoordinateSystem.XDirection;
        var localYDirection = localCoordinateSystem.YDirection;
        var localZDirection = localCoordinateSystem.ZDirection;

        // Holds at most two guidelines: the X guideline first when allowed, then the Y guideline.
        var guidelines = new List<GuidelineEntity>();

        // 感知可能な軸に対してガイドラインを作成
        if (allowXAxis)
        {
            // ローカルX軸方向のガイドラインを作成
            guidelines.Add(GuidelineService.CreateSymmetricGuideline(
                guidelineBasePoint,
                localXDirection,
                localZDirection));
        }

        // The X permission controls the local X guideline and the Y permission controls the
        // local Y guideline. Both guidelines are built with local Z as the second axis.
        if (allowYAxis)
        {
            // ローカルY軸方向のガイドラインを作成
            guidelines.Add(GuidelineService.CreateSymmetricGuideline(
                guidelineBasePoint,
                localYDirection,
                localZDirection));
        }

        return guidelines;
    }

    /// <summary>
    /// グループ化されたダクトに対してガイドラインを作成する
    /// </summary>
    /// <returns>ガイドラインとそれに対応するダクト情報のマッピング</returns>
    private Dictionary<GuidelineEntity, (PositionValueObject BasePoint, IReadOnlyList<RoutingBusductEntity> Ducts)>? CreateGuidelinesForGroupedDucts(
        IReadOnlyList<IReadOnlyList<RoutingBusductEntity>> groupedDucts,
        ConnectorComponentEntityBase upstreamComponent,
        ConnectorComponentEntityBase downstreamComponent)
    {
        // An empty grouping yields null, which the caller treats the same as a forbidden axis
        // combination.
        if (groupedDucts.Count == 0)
        {
            return null;
        }

        // 上流側構築物と下流側構築物の感知判断
        var (allowXAxis, allowYAxis) = AxisCalculationService.CalculateAllowedAxes(upstreamComponent, downstreamComponent);

        // 上流と下流の両方が制限される場合は、何も作成しない
        if (!allowXAxis && !allowYAxis)
        {
            return null;
        }

        // Each guideline is mapped to its group's midpoint and ducts, so the caller can recover
        // the origin from whichever guideline is selected.
        var guidelineMap = new Dictionary<GuidelineEntity, (PositionValueObject BasePoint, IReadOnlyList<RoutingBusductEntity> Ducts)>();

        // 各グループに対してガイドラインを作成
        foreach (var group in groupedDucts)
        {
            if (group.Count == 0)
            {
                // Empty groups are skipped, so if every group is empty the map is returned empty
                // rather than null.
                continue;
            }

            // グループ全体の中点を計算
            var groupMidPoint = CalculateDuctsMidPoint(group);

            // グループの最初のダクトのローカル座標系を取得
            var firstDuct = group[0];
            // The group's midpoint covers all of its ducts, but only the first duct's frame
            // orients that group's guidelines.
            var localCoordinateSystem = GetDuctLocalCoordinateSystem(firstDuct);

            var localXDirection = localCoordinateSystem.XDirection;
            var localYDirection = localCoordinateSystem.YDirection;
            var localZDirection = localCoordinateSystem.ZDirection;

            // 感知可能な軸に対してガイドラインを作成
            if (allowXAxis)
            {
                // ローカルX軸方向のガイドラインを作成
                var guideline = GuidelineService.CreateSymmetricGuideline(
                    groupMidPoint,
                    localXDirection,
                    localZDirection);
                // Indexer assignment overwrites an existing equal key instead of throwing, so the
                // group added last wins that entry.
                guidelineMap[guideline] = (groupMidPoint, group);
            }

            if (allowYAxis)
            {
                // ローカルY軸方向のガイドラインを作成
                var guideline = GuidelineService.CreateSymmetricGuideline(
                    groupMidPoint,
                    localYDirection,
                    localZDirection);
                guidelineMap[guideline] = (groupMidPoint, group);
            }
        }

        // Up to two entries per non-empty group, in the same X-then-Y order as the single-duct
        // path.
        return guidelineMap;
    }

}
