/*
 * Merges the joiner placed at the start of a straight HD duct with a suitable joiner upstream of
 * it into one unit. TryConvertHdStart gathers upstream joiner candidates from the caller's route
 * list and from the connector graph. It tests them in order with the domain conversion rules,
 * using the elbow-pair rules for SHV and the general rule otherwise, and takes the first that
 * passes. It then creates the unit, hands the upstream neighbour's connection to it, deletes the
 * old joiners and the duct, and updates routeComponents in place. For SHV, an elbow pair may
 * instead call for deleting only the HD, which is reported through hdOnlyDeleted.
 */
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Unit;

namespace ObteRo.Application.Routing;

/// <summary>
/// 施工時に HD 始点上にユニット化可能な継手があるかを判定し、ユニット化を実行する Application サービス。
/// 判定ロジック（<see cref="ObteRo.Domain.Unit.SHVUnitConversionDomainService.IsConvertible"/>）は Domain、
/// 継手取得・ユニット作成・継手削除・HD削除は既存 Application サービスに委譲するため、
/// ドメインサービスが repository に依存する問題を回避できる。
/// </summary>
public class ShvHdStartUnitConversionApplicationService
{
    /// <summary>
    /// Collaborators. The connector repository is used both to read which connector a given
    /// connector is linked to and to link the upstream neighbour to the new unit.
    /// </summary>
    private readonly ConnectorComponentApplicationService _connectorComponentApplicationService;
    private readonly BusductApplicationService _busductApplicationService;
    private readonly IConnectorRepository _connectorRepository;

    /// <summary>
    /// Tolerance in feet for matching the unit's ends to the original joiners' connector origins. 5
    /// mm divided by 304.8 mm per foot gives about 0.0164 ft.
    /// </summary>
    private const double UnitEndpointMatchToleranceFt = 0.016404199475065617; // 5mm

    public ShvHdStartUnitConversionApplicationService(
        ConnectorComponentApplicationService connectorComponentApplicationService,
        BusductApplicationService busductApplicationService,
        IConnectorRepository connectorRepository)
    {
        _connectorComponentApplicationService = connectorComponentApplicationService;
        _busductApplicationService = busductApplicationService;
        _connectorRepository = connectorRepository;
    }

    /// <summary>
    /// 施工時にユニット化可能であればユニット化を実行して true を返す。
    /// </summary>
    public bool TryConvertHdStart(
        List<IRoutingComponent> routeComponents,
        ComponentModel currentModel,
        RoutingBusductEntity startDuct,
        RoutingJoinerEntity newJoiner,
        PositionValueObject selectedPoint,
        out bool hdOnlyDeleted,
        ConnectorEntity? routeSourceConnector = null,
        double? originalHdLengthMm = null)
    {
        // hdOnlyDeleted becomes true only on the SHV path that removes the HD without creating a
        // unit; every other return, true or false, leaves it false.
        hdOnlyDeleted = false;

        // Candidate order matters: the loop below stops at the first convertible candidate, so
        // this list decides which upstream joiner is merged.
        var connectedUpstreamJoinerCandidates = ResolveUpstreamJoinerCandidatesForStartDuct(
            routeComponents,
            startDuct,
            newJoiner,
            routeSourceConnector);

        if (connectedUpstreamJoinerCandidates.Count == 0)
        {
            return false;
        }

        // SHVの場合: 自身がL型（D）でない場合は変換不可
        if (currentModel == ComponentModel.SHV)
        {
            // For SHV a straight newJoiner is rejected here before any candidate is examined, so
            // every SHV candidate below is paired with a bend.
            var nJt = newJoiner.JoinerType;
            if (nJt != JoinerTypeEnum.HorizontalBend && nJt != JoinerTypeEnum.VerticalBend)
            {
                return false;
            }
        }

        RoutingJoinerEntity? validUpstreamJoiner = null;
        RoutingJoinerEntity? upstreamConnectorOwner = null;

        // SHVの場合、移動後の自身の継手の長さを事前に算出
        double? downstreamArmMm = currentModel == ComponentModel.SHV
            ? SHVUnitConversionDomainService.ComputeDownstreamArmLengthMm(
                newJoiner as ShvRoutingJoinerEntity ?? throw new InvalidOperationException("SHV専用の操作です。"))
            : null;

        foreach (var connectedUpstreamJoiner in connectedUpstreamJoinerCandidates)
        {
            // For non-SHV models any candidate type passes through unchanged and the type
            // judgement is left to UnitConversionDomainService.IsConvertible.
            var upstreamJointCandidate = connectedUpstreamJoiner;
            RoutingJoinerEntity? upstreamOwnerCandidate = null;

            // SHVの場合、継手間に挟まれていても、接続元のHDの継手が曲り管であればOK
            if (currentModel == ComponentModel.SHV)
            {
                var jt = connectedUpstreamJoiner.JoinerType;
                if (jt is JoinerTypeEnum.HorizontalBend or JoinerTypeEnum.VerticalBend)
                {
                    upstreamJointCandidate = connectedUpstreamJoiner;
                }
                else if (connectedUpstreamJoiner.JoinerType == JoinerTypeEnum.Joint)
                {
                    // A straight Joint between the HD and an elbow is looked through. The elbow
                    // beyond it becomes the candidate, and the search excludes both newJoiner and
                    // the joint itself.
                    var resolvedUpstreamElbow = ResolveUpstreamElbowForJoint(
                        routeComponents,
                        startDuct,
                        connectedUpstreamJoiner,
                        newJoiner);
                    var resolvedJt = resolvedUpstreamElbow?.JoinerType;
                    if (resolvedJt is not (JoinerTypeEnum.HorizontalBend or JoinerTypeEnum.VerticalBend))
                    {
                        continue;
                    }

                    upstreamJointCandidate = resolvedUpstreamElbow!;
                    // The joint is remembered separately so that it is deleted and removed
                    // from the route together with the elbow that is merged.
                    upstreamOwnerCandidate = connectedUpstreamJoiner;
                }
                else
                {
                    // An SHV joiner that is neither a bend nor a Joint is never merged.
                    continue;
                }
            }

            bool convertible;

            if (currentModel == ComponentModel.SHV)
            {
                // originalHdLengthMm lets the caller supply the duct length from before a move or
                // trim; without it the duct's current length is used.
                var hdLength = (originalHdLengthMm ?? startDuct.GetLengthMm());
                var upstreamShv = upstreamJointCandidate as ShvRoutingJoinerEntity
                                  ?? throw new InvalidOperationException("SHV専用の操作です。");
                var selfShv = newJoiner as ShvRoutingJoinerEntity
                              ?? throw new InvalidOperationException("SHV専用の操作です。");
                var upSt = upstreamJointCandidate.JoinerType;
                var selfSt = newJoiner.JoinerType;
                var upperStubElbowRouting =
                    upSt is JoinerTypeEnum.HorizontalBend or JoinerTypeEnum.VerticalBend
                    && selfSt is JoinerTypeEnum.HorizontalBend or JoinerTypeEnum.VerticalBend;

                if (upperStubElbowRouting)
                {
                    // This return happens before any unit is created. Both joiners stay in the
                    // model, and only the HD is deleted and removed from the route list.
                    if (SHVUnitConversionDomainService.ShouldDeleteHDByElbowPair(upstreamShv, selfShv, hdLength))
                    {
                        // HDのみ削除
                        _busductApplicationService.Delete(startDuct);
                        RouteComponentCollectionHelper.RemoveRouteComponentById(
                            routeComponents,
                            startDuct.Id);
                        hdOnlyDeleted = true;
                        return true;
                    }

                    convertible = SHVUnitConversionDomainService.IsConvertibleByElbowPair(upstreamShv, selfShv, hdLength);
                }
                else
                {
                    // downstreamArmMm is filled before the loop whenever the model is SHV, so
                    // .Value is present on this path.
                    convertible = SHVUnitConversionDomainService.IsConvertible(
                        upstreamShv,
                        selfShv,
                        startDuct,
                        downstreamArmMm!.Value);
                }
            }
            else
            {
                convertible = UnitConversionDomainService.IsConvertible(upstreamJointCandidate, newJoiner, startDuct);
            }

            // Later candidates are not evaluated once one converts, even if they would also
            // qualify.
            if (convertible)
            {
                validUpstreamJoiner = upstreamJointCandidate;
                upstreamConnectorOwner = upstreamOwnerCandidate;
                break;
            }
        }

        if (validUpstreamJoiner == null)
        {
            return false;
        }

        // ユニット作成
        RoutingUnitEntity unit;
        // Unit creation comes before every deletion and reconnection in this method. Returning
        // false on the fallback exception therefore leaves the joiners, the duct and
        // routeComponents untouched here.
        try
        {
            unit = _connectorComponentApplicationService.CreateUnit(
                validUpstreamJoiner,
                newJoiner,
                selectedPoint,
                startDuct);
        }
        catch (UnitCreationFallbackException)
        {
            return false;
        }

        // Reorders the unit's connectors so that its primary end matches the upstream joiner's
        // primary origin and its other end matches newJoiner's secondary origin, within 5 mm. The
        // reconnection below treats unit.PrimaryConnector as the upstream end.
        unit = unit.NormalizeConnectorOrder(
            validUpstreamJoiner.PrimaryConnector.Origin,
            newJoiner.SecondaryConnector.Origin,
            UnitEndpointMatchToleranceFt);

        if (currentModel != ComponentModel.SHV)
        {
            // Only non-SHV units also get their downstream connector oriented relative to the stop
            // point.
            unit = unit.NormalizeDownstreamConnectorByFacingDirection(selectedPoint);
        }

        // SHV の場合も、停止座標(selectedPoint)ではなく、実際の切替点(unit.PrimaryConnector.Origin)に接続する
        var endpointConnected = _connectorRepository.GetConnectedConnector(validUpstreamJoiner.PrimaryConnector);
        if (endpointConnected != null)
        {
            var endpointOwner = _busductApplicationService.FindByConnector(endpointConnected);
            // Only straight (HD) ducts are stretched or trimmed to the unit's switch point. Other
            // owners are reconnected without changing their length.
            if (endpointOwner is RoutingBusductEntity cableBusduct && cableBusduct.Shape == ComponentShape.HD &&
                endpointOwner != null)
            {
                // Only an HD owner is stretched or trimmed. For example, if the upstream HD ended
                // at the old elbow's connector and the unit's switch point lies slightly further
                // along, the duct end is moved to unit.PrimaryConnector.Origin before the link is
                // made.
                _busductApplicationService.AdjustLength(endpointOwner, unit.PrimaryConnector.Origin);
            }

            // The neighbour is linked to the unit whether or not its length was adjusted.
            _connectorRepository.Connect(endpointConnected, unit.PrimaryConnector);
        }

        // 元の継手・始点 HD を削除
        _connectorComponentApplicationService.DeleteJoiner(validUpstreamJoiner);
        if (upstreamConnectorOwner != null)
        {
            _connectorComponentApplicationService.DeleteJoiner(upstreamConnectorOwner);
        }
        _connectorComponentApplicationService.DeleteJoiner(newJoiner);
        _busductApplicationService.Delete(startDuct);

        // The route list mirrors the model deletions. The unit is then appended at the end of the
        // list, not at the positions of the removed components.
        RouteComponentCollectionHelper.RemoveRouteComponentById(
            routeComponents,
            startDuct.Id);
        RouteComponentCollectionHelper.RemoveRouteComponentById(
            routeComponents,
            newJoiner.Id);
        RouteComponentCollectionHelper.RemoveRouteComponentById(
            routeComponents,
            validUpstreamJoiner.Id);
        if (upstreamConnectorOwner != null)
        {
            RouteComponentCollectionHelper.RemoveRouteComponentById(
                routeComponents,
                upstreamConnectorOwner.Id);
        }

        // UI 用の RouteComponents を同期（ユニットを追加）
        routeComponents.Add(unit);
        return true;
    }

    /// <summary>
    /// Candidates come from up to four sources in fixed order: the session's source component, the
    /// joiners across the duct's primary and secondary connections, and the route component just
    /// before the duct. newJoiner is excluded from every source so it never pairs with itself.
    /// </summary>
    private IReadOnlyList<RoutingJoinerEntity> ResolveUpstreamJoinerCandidatesForStartDuct(
        List<IRoutingComponent> routeComponents,
        RoutingBusductEntity startDuct,
        RoutingJoinerEntity newJoiner,
        ConnectorEntity? routeSourceConnector = null)
    {
        var candidates = new List<RoutingJoinerEntity>();

        // HD始点直下にコネクタが来るケースでは、RouteComponentsの先頭入力可能部材になるため優先して取得
        var isSessionStartBusduct = IsSessionStartBusduct(routeComponents, startDuct);
        // When routeComponents[1] is the start duct, routeComponents[0] is the component the
        // session began from, and its joiner is placed first.
        if (isSessionStartBusduct && routeComponents.Count > 0)
        {
            var sessionStartJoiner = ResolveJoinerFromRouteComponent(
                startDuct,
                routeComponents[0],
                newJoiner.Id);
            RouteComponentCollectionHelper.AddJoinerCandidate(candidates, sessionStartJoiner);
        }

        var connectedUpstreamJointByPrimary = ResolveJoinerFromConnectedConnector(
            startDuct,
            startDuct.PrimaryConnector,
            newJoiner.Id);
        RouteComponentCollectionHelper.AddJoinerCandidate(candidates, connectedUpstreamJointByPrimary);

        var connectedUpstreamJointBySecondary = ResolveJoinerFromConnectedConnector(
            startDuct,
            startDuct.SecondaryConnector,
            newJoiner.Id);
        RouteComponentCollectionHelper.AddJoinerCandidate(candidates, connectedUpstreamJointBySecondary);

        // The index is -1 when the duct is absent and 0 when it is first in the list; both skip
        // this lookup because there is no predecessor.
        var startDuctIndex = FindRouteComponentIndexById(routeComponents, startDuct.Id);
        if (startDuctIndex > 0)
        {
            var previousRouteComponent = routeComponents[startDuctIndex - 1];
            var fallbackJoiner = ResolveJoinerFromRouteComponent(
                startDuct,
                previousRouteComponent,
                newJoiner.Id);

            RouteComponentCollectionHelper.AddJoinerCandidate(candidates, fallbackJoiner);
        }

        // ルート開始コネクタに関係する継手を優先するよう候補を並べ替え
        if (!isSessionStartBusduct && routeSourceConnector != null)
        {
            var prioritized = new List<RoutingJoinerEntity>();
            prioritized.AddRange(candidates
                .OrderBy(candidate => GetJoinerCandidatePriority(candidate, routeSourceConnector)));
            candidates = prioritized;
        }

        return candidates.AsReadOnly();
    }

    /// <summary>
    /// True only when the second list entry is this duct. For example, [source, startDuct, ...]
    /// gives true, while [startDuct] or [source, otherDuct] gives false.
    /// </summary>
    private static bool IsSessionStartBusduct(
        List<IRoutingComponent> routeComponents,
        RoutingBusductEntity startDuct)
    {
        if (routeComponents.Count < 2)
        {
            return false;
        }

        return routeComponents[1] is RoutingBusductEntity startDuctAfterSource
               && startDuctAfterSource.Id.Equals(startDuct.Id);
    }

    /// <summary>
    /// Lower sorts first: 0 when the candidate itself owns the source connector, 1 when either of
    /// its connectors is linked to a connector of that owner, and 2 otherwise.
    /// </summary>
    private int GetJoinerCandidatePriority(RoutingJoinerEntity candidate, ConnectorEntity routeSourceConnector)
    {
        if (candidate.Id.Equals(routeSourceConnector.OwnerId))
        {
            return 0;
        }

        if (_connectorRepository.GetConnectedConnector(candidate.PrimaryConnector) is { } primaryConnected &&
            primaryConnected.OwnerId.Equals(routeSourceConnector.OwnerId))
        {
            return 1;
        }

        if (_connectorRepository.GetConnectedConnector(candidate.SecondaryConnector) is { } secondaryConnected &&
            secondaryConnected.OwnerId.Equals(routeSourceConnector.OwnerId))
        {
            return 1;
        }

        return 2;
    }

    /// <summary>
    /// Tries, in order, the joiners across the joint's primary and secondary links, then the route
    /// component just before the joint. Link results are returned whatever their type, but the
    /// route-list result only if it is a bend. The caller rejects non-bends in both cases.
    /// </summary>
    private RoutingJoinerEntity? ResolveUpstreamElbowForJoint(
        List<IRoutingComponent> routeComponents,
        RoutingBusductEntity startDuct,
        RoutingJoinerEntity upstreamJoint,
        RoutingJoinerEntity newJoiner)
    {
        var resolvedByPrimary = ResolveJoinerFromConnectedConnector(
            startDuct,
            upstreamJoint.PrimaryConnector,
            newJoiner.Id,
            upstreamJoint.Id);
        if (resolvedByPrimary != null)
        {
            return resolvedByPrimary;
        }

        var resolvedBySecondary = ResolveJoinerFromConnectedConnector(
            startDuct,
            upstreamJoint.SecondaryConnector,
            newJoiner.Id,
            upstreamJoint.Id);
        if (resolvedBySecondary != null)
        {
            return resolvedBySecondary;
        }

        var jointIndex = FindRouteComponentIndexById(routeComponents, upstreamJoint.Id);
        if (jointIndex > 0)
        {
            var previousRouteComponent = routeComponents[jointIndex - 1];
            var resolvedByDeepComponent = ResolveJoinerFromRouteComponent(
                startDuct,
                previousRouteComponent,
                newJoiner.Id,
                upstreamJoint.Id);

            if (resolvedByDeepComponent is { JoinerType: JoinerTypeEnum.HorizontalBend or JoinerTypeEnum.VerticalBend })
            {
                return resolvedByDeepComponent;
            }
        }

        return null;
    }

    /// <summary>
    /// Follows the connector's link to its partner, then asks for the joiner registered on the
    /// partner's owner and index. The lookup is filtered by the start duct's wiring system,
    /// material and rated current. The result is null when the connector is unlinked, no joiner is
    /// found, or the joiner is excluded.
    /// </summary>
    private RoutingJoinerEntity? ResolveJoinerFromConnectedConnector(
        RoutingBusductEntity startDuct,
        ConnectorEntity connector,
        params ElementIdValueObject[] excludedJoinerIds)
    {
        var connected = _connectorRepository.GetConnectedConnector(connector);
        if (connected == null)
        {
            return null;
        }

        var joiner = _connectorComponentApplicationService.FindExistingJoiner(
            connected.OwnerId,
            connected.Index,
            startDuct.WiringSystem,
            startDuct.Material,
            startDuct.RatedCurrent);

        if (joiner == null)
        {
            return null;
        }

        foreach (var excludedJoinerId in excludedJoinerIds)
        {
            if (joiner.Id.Equals(excludedJoinerId))
            {
                return null;
            }
        }

        return joiner;
    }

    /// <summary>
    /// Resolution order: the component itself if it is a joiner. Next, a joiner registered on the
    /// component's own connectors: primary then secondary for dual-connector components, otherwise
    /// the selected connector. Then joiners across its primary and secondary links, and finally
    /// across its selected connector's link. The first non-null result wins.
    /// </summary>
    private RoutingJoinerEntity? ResolveJoinerFromRouteComponent(
        RoutingBusductEntity startDuct,
        IRoutingComponent routeComponent,
        params ElementIdValueObject[] excludedJoinerIds)
    {
        if (routeComponent is RoutingJoinerEntity directJoiner)
        {
            return IsExcludedJoiner(directJoiner, excludedJoinerIds) ? null : directJoiner;
        }

        if (routeComponent is IDualConnectorComponent dualConnectorComponent)
        {
            var primaryJoiner = ResolveJoinerFromOwnerId(
                startDuct,
                routeComponent.Id,
                dualConnectorComponent.PrimaryConnector.Index,
                excludedJoinerIds);

            if (primaryJoiner != null)
            {
                return primaryJoiner;
            }

            var secondaryJoiner = ResolveJoinerFromOwnerId(
                startDuct,
                routeComponent.Id,
                dualConnectorComponent.SecondaryConnector.Index,
                excludedJoinerIds);

            if (secondaryJoiner != null)
            {
                return secondaryJoiner;
            }
        }
        else
        {
            var selectedJoiner = ResolveJoinerFromOwnerId(
                startDuct,
                routeComponent.Id,
                routeComponent.SelectedConnector.Index,
                excludedJoinerIds);

            if (selectedJoiner != null)
            {
                return selectedJoiner;
            }
        }

        if (routeComponent is IDualConnectorComponent componentWithConnectors)
        {
            var primaryConnectedJoiner = ResolveJoinerFromConnectedConnector(
                startDuct,
                componentWithConnectors.PrimaryConnector,
                excludedJoinerIds);

            if (primaryConnectedJoiner != null)
            {
                return primaryConnectedJoiner;
            }

            var secondaryConnectedJoiner = ResolveJoinerFromConnectedConnector(
                startDuct,
                componentWithConnectors.SecondaryConnector,
                excludedJoinerIds);

            if (secondaryConnectedJoiner != null)
            {
                return secondaryConnectedJoiner;
            }
        }

        return ResolveJoinerFromConnectedConnector(startDuct, routeComponent.SelectedConnector, excludedJoinerIds);
    }

    /// <summary>
    /// Scans from the end, so the last occurrence is returned when an id appears more than once; -1
    /// when absent.
    /// </summary>
    private static int FindRouteComponentIndexById(
        List<IRoutingComponent> routeComponents,
        ElementIdValueObject componentId)
    {
        for (var i = routeComponents.Count - 1; i >= 0; i--)
        {
            if (routeComponents[i].Id.Equals(componentId))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Uses the same property filters as ResolveJoinerFromConnectedConnector, but looks up the
    /// given owner and connector index directly without following a link.
    /// </summary>
    private RoutingJoinerEntity? ResolveJoinerFromOwnerId(
        RoutingBusductEntity startDuct,
        ElementIdValueObject ownerId,
        int connectorIndex,
        params ElementIdValueObject[] excludedJoinerIds)
    {
        var joiner = _connectorComponentApplicationService.FindExistingJoiner(
            ownerId,
            connectorIndex,
            startDuct.WiringSystem,
            startDuct.Material,
            startDuct.RatedCurrent);

        if (joiner == null)
        {
            return null;
        }

        return IsExcludedJoiner(joiner, excludedJoinerIds) ? null : joiner;
    }

    /// <summary>
    /// With no ids passed the array is empty and nothing is excluded.
    /// </summary>
    private static bool IsExcludedJoiner(
        RoutingJoinerEntity joiner,
        params ElementIdValueObject[] excludedJoinerIds)
    {
        foreach (var excludedJoinerId in excludedJoinerIds)
        {
            if (joiner.Id.Equals(excludedJoinerId))
            {
                return true;
            }
        }

        return false;
    }
}
