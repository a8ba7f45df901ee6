/*
 * Builds the SHV elbow section of a busduct route. It can find the duct reached from a start
 * connector. Its main work appends an elbow joiner pair, may replace part of the route with a
 * converted unit, and fills the rest up to the end point with HD busduct segments.
 * CreateElbowRoute drives the work, and each of its outcomes ends in the same tail: a trailing
 * elbow joiner, a check that segments can be formed, then busduct placement, with length failures
 * raised as RouteCreationException. The routeComponents list is shared and edited in place, and
 * conversion steps remove entries counted from its end, so the order of appends matters. The unit
 * conversion service keeps state between calls, which is read right after its conversion and then
 * cleared.
 */
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Unit;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Unit;
using ObteRo.Domain.Geometry;
using IDuctEntity = ObteRo.Domain.Busduct.IDuctEntity;

namespace ObteRo.Application.Routing;

/// <summary>SHV エルボルート作成ユースケース。</summary>
public class ShvElbowRouteApplicationService
{
    private readonly ConnectorComponentApplicationService _connectorComponentApplicationService;
    private readonly BusductApplicationService _busductApplicationService;
    private readonly UnitConversionApplicationService _unitConversionService;
    private readonly IConnectorRepository _connectorRepository;
    /// <summary>
    /// Tried before the general unit conversion, and only when a reference busduct is given.
    /// </summary>
    private readonly ShvHdStartUnitConversionApplicationService _hdStartConversionService;

    /// <summary>SHV エルボルート作成ユースケースを初期化する。</summary>
    /// <param name="connectorComponentApplicationService">コネクタコンポーネント操作ユースケース。</param>
    /// <param name="busductApplicationService">バスダクト操作ユースケース。</param>
    /// <param name="unitConversionService">ユニット変換ユースケース。</param>
    /// <param name="connectorRepository">コネクタリポジトリ。</param>
    /// <param name="hdStartConversionService">ユニット選択状態化のユースケース。</param>
    public ShvElbowRouteApplicationService(
        ConnectorComponentApplicationService connectorComponentApplicationService,
        BusductApplicationService busductApplicationService,
        UnitConversionApplicationService unitConversionService,
        IConnectorRepository connectorRepository,
        ShvHdStartUnitConversionApplicationService hdStartConversionService)
    {
        // None of these dependencies is checked for null here, so a null one fails only when it is
        // first used.
        _connectorComponentApplicationService = connectorComponentApplicationService;
        _busductApplicationService = busductApplicationService;
        _unitConversionService = unitConversionService;
        _connectorRepository = connectorRepository;
        _hdStartConversionService = hdStartConversionService;
    }

    /// <summary>
    /// SHV エルボ基点コネクタから辿れる最初のバスダクトを解決する。
    /// 直接接続バスダクト群から直線バスダクトを優先し、未存在時は既存推定へフォールバックする。
    /// </summary>
    public IDuctEntity? ResolveConnectedDuctForConnectorStart(ConnectorEntity startConnector)
    {
        // Candidates keep insertion order: the directly connected side first, then the far side.
        var ductCandidates = new System.Collections.Generic.List<IDuctEntity>();
        var directConnectedConnector = _connectorRepository.GetConnectedConnector(startConnector);
        // With no connector attached to the start, no duct can be reached.
        if (directConnectedConnector == null)
        {
            return null;
        }

        RouteComponentCollectionHelper.AddDuctCandidate(
            ductCandidates,
            _busductApplicationService.FindByConnector(directConnectedConnector));

        // The connected connector's owner is treated as two-ended: whichever end has a different
        // Index from the one touched is the far side, so the search goes one component further.
        var pair = _connectorRepository.GetPrimaryAndSecondaryConnectors(directConnectedConnector.OwnerId);
        if (pair.HasValue)
        {
            var oppositeConnector = pair.Value.primary.Index == directConnectedConnector.Index
                ? pair.Value.secondary
                : pair.Value.primary;
            var oppositeConnectedConnector = _connectorRepository.GetConnectedConnector(oppositeConnector);
            // The far side is skipped when it leads back to the start connector's own owner, so
            // the start component's duct is not added again.
            if (oppositeConnectedConnector != null &&
                !oppositeConnectedConnector.OwnerId.Equals(startConnector.OwnerId))
            {
                RouteComponentCollectionHelper.AddDuctCandidate(
                    ductCandidates,
                    _busductApplicationService.FindByConnector(oppositeConnectedConnector));
            }
        }

        // HD busducts win over every other candidate, and the shortest one is picked. If there
        // is none, the first candidate in insertion order is returned.
        var preferredLinearBusduct = ductCandidates
            .OfType<RoutingBusductEntity>()
            .Where(candidate => candidate.Shape == ComponentShape.HD)
            .OrderBy(candidate => candidate.GetLength())
            .FirstOrDefault();
        // With no candidates at all this returns null.
        return preferredLinearBusduct ?? ductCandidates.FirstOrDefault();
    }

    /// <summary>SHV エルボルートを作成する。</summary>
    public void CreateElbowRoute(
        List<IRoutingComponent> routeComponents,
        ComponentModel currentModel,
        ConnectorEntity sourceConnector,
        PositionValueObject previousPoint,
        PositionValueObject endPoint,
        Action<RoutingJoinerEntity> onUpstreamJointCreated,
        double? transitionHdLengthMm,
        RoutingBusductEntity? referenceBusduct = null,
        bool allowUnitConversion = true,
        bool isRouteAllocationEnabled = true,
        BusductHdLengthRuleValueObject? lengthRule = null)
    {
        // Allocation needs the HD length rule for segmenting. With allocation off, a null rule is
        // allowed and passes through.
        if (isRouteAllocationEnabled && lengthRule == null)
        {
            throw new InvalidOperationException("SHVエルボルートで割付を有効にする場合、HD長さルールの指定が必要です。");
        }

        // The type of the joiner ending at endPoint is decided from the source connector before
        // any component is added.
        var joinerType = JoinerTypeDeterminationService.DetermineJoinerType(
            sourceConnector,
            endPoint,
            currentModel);
        // An explicit reference busduct takes precedence over the most recently created one.
        // Either must be an SHV busduct to supply the elbow leg length.
        var sourceBusduct = (referenceBusduct ?? _busductApplicationService.LatestBusduct)
                            as ShvRoutingBusductEntity;
        if (sourceBusduct == null)
        {
            throw new InvalidOperationException("SHVバスダクトのタイプパラメータ「幅/高さ」が取得できません。");
        }

        var elbLengthMm =
            SHVUnitConversionDomainService.ComputeElbowLegLengthMm(joinerType, sourceBusduct);
        // Positions move in feet, so the leg length is divided by millimetres per foot; a leg of 2
        // × MmPerFt mm moves points by 2 ft.
        var elbLengthFeet = elbLengthMm / UnitConstants.MmPerFt;
        // The first elbow is set one leg length back from previousPoint, against the connector
        // direction, so that the second elbow lands one leg length forward of it. The target 1 ft
        // further on only gives the joiner its heading.
        var joinerSourcePoint = previousPoint.MoveInDirection(sourceConnector.Direction.Negate(), elbLengthFeet);
        var joinerTargetPoint = joinerSourcePoint.MoveInDirection(sourceConnector.Direction, 1.0);
        var joiner = _connectorComponentApplicationService.CreateJoinerWithType(
            sourceConnector,
            joinerSourcePoint,
            joinerTargetPoint,
            JoinerTypeEnum.Elbow,
            preserveRoll: true);
        routeComponents.Add(joiner);

        // Measured from the first joiner's outgoing connector, which the end joiner also takes as
        // its source, chaining the two joiners.
        var elbowEndPoint =
            joiner.SecondaryConnector.Origin.MoveInDirection(sourceConnector.Direction, elbLengthFeet);
        var endJoiner = _connectorComponentApplicationService.CreateJoinerWithType(
            joiner.SecondaryConnector,
            elbowEndPoint,
            endPoint,
            joinerType);
        routeComponents.Add(endJoiner);

        // On success, either the HD start was removed (hdStartDeleted) or a unit was left as the
        // last list item. Each branch finishes the route itself, so the method returns.
        if (allowUnitConversion &&
            referenceBusduct != null &&
            _hdStartConversionService.TryConvertHdStart(
                routeComponents,
                currentModel,
                referenceBusduct,
                endJoiner,
                endPoint,
                out var hdStartDeleted,
                sourceConnector,
                transitionHdLengthMm))
        {
            if (hdStartDeleted)
            {
                CompleteElbowStartHdDeleteRoute(routeComponents, endPoint, isRouteAllocationEnabled, lengthRule);
            }
            else
            {
                CompleteElbowStartConversionRoute(
                    routeComponents,
                    joiner,
                    endPoint,
                    isRouteAllocationEnabled,
                    lengthRule);
            }

            return;
        }

        // The caller is told about the upstream elbow only when the first HD-start attempt did not
        // succeed.
        onUpstreamJointCreated(joiner);

        // The same attempt is repeated after the callback, with identical arguments and identical
        // handling of its outcome.
        if (allowUnitConversion &&
            referenceBusduct != null &&
            _hdStartConversionService.TryConvertHdStart(
                routeComponents,
                currentModel,
                referenceBusduct,
                endJoiner,
                endPoint,
                out var hdStartDeletedOnRetry,
                sourceConnector,
                transitionHdLengthMm))
        {
            if (hdStartDeletedOnRetry)
            {
                CompleteElbowStartHdDeleteRoute(routeComponents, endPoint, isRouteAllocationEnabled, lengthRule);
            }
            else
            {
                CompleteElbowStartConversionRoute(
                    routeComponents,
                    joiner,
                    endPoint,
                    isRouteAllocationEnabled,
                    lengthRule);
            }

            return;
        }

        // With allowUnitConversion false the service is not called. Without a given HD transition
        // length, the latest busduct's length is used instead.
        var conversionSucceeded = allowUnitConversion &&
                                  _unitConversionService.TryConvertShvElbowRoute(
                                      endJoiner,
                                      joiner,
                                      endPoint,
                                      transitionHdLengthMm ?? CalculateTransitionHdLengthMm());
        // These values describe the shared service's last operation and are read right after the
        // call. They only matter when conversionSucceeded is true.
        var conversionDeletedHdOnly = _unitConversionService.LastOperationDeletedHdOnly;
        var conversionCreatedUnit = _unitConversionService.LastCreatedUnit;
        // Without any conversion, the trailing part continues from the end joiner.
        var trailingSourceConnector = endJoiner.SecondaryConnector;
        if (conversionSucceeded && conversionCreatedUnit != null)
        {
            // The five newest list items are replaced by the unit, whose downstream connector is
            // turned toward endPoint before it becomes the trailing source.
            RemoveLastShvElbowRouteComponentsForUnitConversion(routeComponents);
            var normalizedUnit = conversionCreatedUnit.NormalizeDownstreamConnector(endPoint);
            routeComponents.Add(normalizedUnit);
            trailingSourceConnector = normalizedUnit.SecondaryConnector;
            // Clearing stops a later call from taking this unit as its own result.
            _unitConversionService.ClearLastCreatedUnit();
        }
        else if (conversionSucceeded && conversionDeletedHdOnly)
        {
            // The busduct is removed before the merge, which moves the two elbow joiners it
            // separated into the slots the merge checks. For example, [..., J1, B, J2, J3] becomes
            // [..., J1, J2, J3], and then J1 and J2 are compared.
            RemoveBusductBeforeLatestTwoJoinersIfExists(routeComponents);
            MergeCoincidentJoinersBeforeLatestElbowIfExists(routeComponents);
            _unitConversionService.ClearLastCreatedUnit();
            // 最終ルート成分のコネクタを Trailing 始点とする。
            trailingSourceConnector = routeComponents[^1].SelectedConnector;
        }

        // Checked before the trailing joiner is added, so a route with no room after the elbows
        // fails without appending it.
        if (!RoutingCoordinationApplicationService.ShouldCreateTrailingBusductSegment(
                trailingSourceConnector,
                endPoint))
        {
            throw new RouteCreationException("ルートが短く作成できません。");
        }

        // 直後バスダクト開始位置はJoint Origin基準（上流方向へ移動しない）。
        var trailingStart = trailingSourceConnector.Origin.MoveInDirection(
            trailingSourceConnector.Direction,
            1.0);
        // The trailing elbow starts at the source origin; the 1 ft offset only fixes its
        // direction.
        var trailingJoiner = _connectorComponentApplicationService.CreateJoinerWithType(
            trailingSourceConnector,
            trailingSourceConnector.Origin,
            trailingStart,
            JoinerTypeEnum.Elbow,
            preserveRoll: true);
        routeComponents.Add(trailingJoiner);
        var trailingSourceConnectorAfterPJ = trailingJoiner.SecondaryConnector;
        // Throws when the segmenter yields nothing from the joiner's outgoing connector, although
        // the joiner is already in the list.
        EnsureTrailingBusductSegmentExistsOrThrow(
            trailingSourceConnectorAfterPJ,
            endPoint,
            isRouteAllocationEnabled,
            lengthRule);
        // When no further segment is needed, the route ends at the trailing joiner.
        if (!RoutingCoordinationApplicationService.ShouldCreateTrailingBusductSegment(
                trailingSourceConnectorAfterPJ,
                endPoint))
        {
            return;
        }

        // Busducts run along the joiner's axis, so the end point is projected onto that axis
        // first.
        var alignedEndPoint = AlignEndPointToSourceAxis(trailingSourceConnectorAfterPJ, endPoint);
        if (!PlaceBusductSegments(
                routeComponents,
                currentModel,
                trailingSourceConnectorAfterPJ,
                alignedEndPoint,
                isRouteAllocationEnabled,
                lengthRule))
        {
            throw new RouteCreationException("ルートが短く作成できません。");
        }
    }

    /// <summary>
    /// Continues a route whose HD start was removed. After merging a trailing elbow pair, the last
    /// list item's selected connector becomes the source. The tail then matches CreateElbowRoute,
    /// except that busducts are laid with the SHV model.
    /// </summary>
    private void CompleteElbowStartHdDeleteRoute(
        List<IRoutingComponent> routeComponents,
        PositionValueObject endPoint,
        bool isRouteAllocationEnabled,
        BusductHdLengthRuleValueObject? lengthRule)
    {
        MergeCoincidentJoinersBeforeLatestElbowIfExists(routeComponents);
        var trailingSourceConnector = routeComponents[^1].SelectedConnector;
        if (!RoutingCoordinationApplicationService.ShouldCreateTrailingBusductSegment(
                trailingSourceConnector,
                endPoint))
        {
            throw new RouteCreationException("ルートが短く作成できません。");
        }

        // 直後バスダクト開始位置はJoint Origin基準（上流方向へ移動しない）。
        var trailingStart = trailingSourceConnector.Origin.MoveInDirection(
            trailingSourceConnector.Direction,
            1.0);
        var trailingJoiner = _connectorComponentApplicationService.CreateJoinerWithType(
            trailingSourceConnector,
            trailingSourceConnector.Origin,
            trailingStart,
            JoinerTypeEnum.Elbow,
            preserveRoll: true);
        routeComponents.Add(trailingJoiner);
        var trailingSourceConnectorAfterPJ = trailingJoiner.SecondaryConnector;
        EnsureTrailingBusductSegmentExistsOrThrow(
            trailingSourceConnectorAfterPJ,
            endPoint,
            isRouteAllocationEnabled,
            lengthRule);
        if (!RoutingCoordinationApplicationService.ShouldCreateTrailingBusductSegment(
                trailingSourceConnectorAfterPJ,
                endPoint))
        {
            return;
        }

        var alignedEndPoint = AlignEndPointToSourceAxis(trailingSourceConnectorAfterPJ, endPoint);
        if (!PlaceBusductSegments(
                routeComponents,
                ComponentModel.SHV,
                trailingSourceConnectorAfterPJ,
                alignedEndPoint,
                isRouteAllocationEnabled,
                lengthRule))
        {
            throw new RouteCreationException("ルートが短く作成できません。");
        }
    }

    /// <summary>
    /// Continues a route after an HD-start conversion that left a unit. The first elbow is deleted
    /// from the model and from the list. The unit then supplies the trailing source, and it must be
    /// the last item or the cast throws.
    /// </summary>
    private void CompleteElbowStartConversionRoute(
        List<IRoutingComponent> routeComponents,
        RoutingJoinerEntity upstreamJoint,
        PositionValueObject endPoint,
        bool isRouteAllocationEnabled,
        BusductHdLengthRuleValueObject? lengthRule)
    {
        _connectorComponentApplicationService.DeleteJoiner(upstreamJoint);
        RouteComponentCollectionHelper.RemoveRouteComponentById(routeComponents, upstreamJoint.Id);
        var trailingSourceConnector =
            ((RoutingUnitEntity)routeComponents[^1]).SecondaryConnector;
        if (!RoutingCoordinationApplicationService.ShouldCreateTrailingBusductSegment(
                trailingSourceConnector,
                endPoint))
        {
            throw new RouteCreationException("ルートが短く作成できません。");
        }

        // 直後バスダクト開始位置はJoint Origin基準（上流方向へ移動しない）。
        var trailingStart = trailingSourceConnector.Origin.MoveInDirection(
            trailingSourceConnector.Direction,
            1.0);
        var trailingJoiner = _connectorComponentApplicationService.CreateJoinerWithType(
            trailingSourceConnector,
            trailingSourceConnector.Origin,
            trailingStart,
            JoinerTypeEnum.Elbow,
            preserveRoll: true);
        routeComponents.Add(trailingJoiner);
        var trailingSourceConnectorAfterPJ = trailingJoiner.SecondaryConnector;
        EnsureTrailingBusductSegmentExistsOrThrow(
            trailingSourceConnectorAfterPJ,
            endPoint,
            isRouteAllocationEnabled,
            lengthRule);
        if (!RoutingCoordinationApplicationService.ShouldCreateTrailingBusductSegment(
                trailingSourceConnectorAfterPJ,
                endPoint))
        {
            return;
        }

        var alignedEndPoint = AlignEndPointToSourceAxis(trailingSourceConnectorAfterPJ, endPoint);
        if (!PlaceBusductSegments(
                routeComponents,
                ComponentModel.SHV,
                trailingSourceConnectorAfterPJ,
                alignedEndPoint,
                isRouteAllocationEnabled,
                lengthRule))
        {
            throw new RouteCreationException("ルートが短く作成できません。");
        }
    }

    /// <summary>
    /// Removes list entries only; nothing is deleted from the model here. With fewer than five
    /// items nothing is removed: seven items leave two, and four items stay four.
    /// </summary>
    private static void RemoveLastShvElbowRouteComponentsForUnitConversion(List<IRoutingComponent> routeComponents)
    {
        if (routeComponents.Count < 5)
        {
            return;
        }

        for (var i = 0; i < 5; i++)
        {
            routeComponents.RemoveAt(routeComponents.Count - 1);
        }
    }

    /// <summary>
    /// 直近2件のジョイナーの手前にバスダクトがある場合、ルート構成要素から取り除く。
    /// </summary>
    private static void RemoveBusductBeforeLatestTwoJoinersIfExists(List<IRoutingComponent> routeComponents)
    {
        if (routeComponents.Count < 5)
        {
            return;
        }

        // Count - 3 is the slot just before the two newest items; with six items it is index 3.
        // Only a busduct in that slot is removed, and only from the list.
        var busductIndex = routeComponents.Count - 3;
        if (routeComponents[busductIndex] is not RoutingBusductEntity)
        {
            return;
        }

        routeComponents.RemoveAt(busductIndex);
    }

    private void MergeCoincidentJoinersBeforeLatestElbowIfExists(List<IRoutingComponent> routeComponents)
    {
        // The two items before the newest one are checked, for example indices 2 and 3 of five.
        // The newest item itself is not examined.
        if (routeComponents.Count < 4)
        {
            return;
        }

        var upstreamIndex = routeComponents.Count - 3;
        var downstreamIndex = routeComponents.Count - 2;
        if (routeComponents[upstreamIndex] is not RoutingJoinerEntity upstreamJoiner ||
            routeComponents[downstreamIndex] is not RoutingJoinerEntity downstreamJoiner)
        {
            return;
        }

        // Only a pair of elbow joiners is merged. The upstream one is deleted from the model and
        // the list, which leaves the downstream elbow in place.
        if (upstreamJoiner.JoinerType != JoinerTypeEnum.Elbow ||
            downstreamJoiner.JoinerType != JoinerTypeEnum.Elbow)
        {
            return;
        }

        _connectorComponentApplicationService.DeleteJoiner(upstreamJoiner);
        routeComponents.RemoveAt(upstreamIndex);
    }

    /// <summary>
    /// Fallback HD transition length: the latest busduct's length in mm, or 0 when there is none or
    /// its length is not positive. For example, 1200 stays 1200 and -5 becomes 0.
    /// </summary>
    private double CalculateTransitionHdLengthMm()
    {
        var latestBusduct = _busductApplicationService.LatestBusduct;
        if (latestBusduct == null)
        {
            return 0.0;
        }

        var lengthMm = latestBusduct.GetLengthMm();
        return lengthMm > 0 ? lengthMm : 0.0;
    }

    private static void EnsureTrailingBusductSegmentExistsOrThrow(
        ConnectorEntity sourceConnector,
        PositionValueObject endPoint,
        bool isRouteAllocationEnabled,
        BusductHdLengthRuleValueObject? lengthRule)
    {
        // 直後バスダクト開始位置はJoint Origin基準（上流方向へ移動しない）。
        var start = sourceConnector.Origin;
        // The maximum length and rule are passed whether or not allocation is on, while
        // PlaceBusductSegments drops them when allocation is off.
        var segments = BusductSegmentationDomainService.CalculateSegments(
            start,
            endPoint,
            lengthRule?.MaxLengthFt,
            isRouteAllocationEnabled,
            lengthRule);
        if (segments.Count == 0)
        {
            throw new RouteCreationException("ルートが短く作成できません。");
        }
    }

    private static PositionValueObject AlignEndPointToSourceAxis(
        ConnectorEntity sourceConnector,
        PositionValueObject endPoint)
    {
        ArgumentNullException.ThrowIfNull(sourceConnector);
        ArgumentNullException.ThrowIfNull(endPoint);

        // 直後バスダクト開始位置はJoint Origin基準（上流方向へ移動しない）。
        var sourceStart = sourceConnector.Origin;
        var direction = sourceConnector.Direction.Normalize();
        // This is the dot product of the start-to-end vector with the unit direction. For example,
        // start (0,0,0), direction (1,0,0) and end (10,3,0) give 10, and the result is (10,0,0).
        var projectedLength =
            (endPoint.X - sourceStart.X) * direction.X +
            (endPoint.Y - sourceStart.Y) * direction.Y +
            (endPoint.Z - sourceStart.Z) * direction.Z;
        // An end point behind or level with the start, within 1e-6, is returned unchanged instead
        // of being projected.
        if (projectedLength <= 1e-6)
        {
            return endPoint;
        }

        return sourceStart.MoveInDirection(direction, projectedLength);
    }

    /// <summary>
    /// Lays HD busducts along the computed segments, inserting a joiner wherever a segment requires
    /// one, and appends each created item to the list. Returns false when there are no segments,
    /// when a joiner is needed before any busduct exists, or when the last busduct creation
    /// returned null.
    /// </summary>
    private bool PlaceBusductSegments(
        List<IRoutingComponent> routeComponents,
        ComponentModel currentModel,
        ConnectorEntity sourceConnector,
        PositionValueObject endPoint,
        bool isRouteAllocationEnabled,
        BusductHdLengthRuleValueObject? lengthRule)
    {
        // With allocation off, the segmenter gets no maximum length and no rule.
        var segments = BusductSegmentationDomainService.CalculateSegments(
            sourceConnector.Origin,
            endPoint,
            isRouteAllocationEnabled ? lengthRule?.MaxLengthFt : null,
            isRouteAllocationEnabled,
            isRouteAllocationEnabled ? lengthRule : null);
        if (segments.Count == 0)
        {
            return false;
        }

        RoutingBusductEntity? lastBusduct = null;
        var currentSource = sourceConnector;
        foreach (var segment in segments)
        {
            // A joiner needs a preceding busduct to attach to. If the previous creation returned
            // null, lastBusduct is null and placement stops with false.
            if (segment.RequiresPJ)
            {
                if (lastBusduct == null)
                {
                    return false;
                }

                var pjSource = lastBusduct.SecondaryConnector;
                var pjType = JoinerTypeDeterminationService.DetermineJoinerType(
                    pjSource,
                    segment.End,
                    currentModel);
                // Whether roll is preserved depends on the joiner type and model, unlike the
                // elbows above, where it is always kept.
                var pjRequiresPreserveRoll = JoinerTypeDeterminationService.RequiresPreserveRoll(
                    pjType,
                    currentModel);
                var pj = _connectorComponentApplicationService.CreateJoinerWithType(
                    pjSource,
                    segment.Start,
                    segment.End,
                    pjType,
                    preserveRoll: pjRequiresPreserveRoll);
                currentSource = pj.SecondaryConnector;
                routeComponents.Add(pj);
            }

            // A null busduct is not added and does not advance currentSource, so the next segment
            // starts from the same connector.
            lastBusduct = _busductApplicationService.Create(currentSource, segment.End, "HD");
            if (lastBusduct != null)
            {
                routeComponents.Add(lastBusduct);
                currentSource = lastBusduct.SecondaryConnector;
            }
        }

        // Only the final creation decides the result. An earlier null followed by a created
        // busduct that needs no joiner still returns true.
        return lastBusduct != null;
    }
}
