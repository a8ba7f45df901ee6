/*
 * Rebuilds a picked busduct run between its upstream and downstream fittings, along a new path in
 * a direction the user chooses. Execute loops over picks and keeps only the busducts. Each pick is
 * checked for its end fittings, its allowed axes and, for runs, its bend count, then goes through
 * the single-duct or multi-duct flow inside one unit-of-work group. Each flow asks a subclass for
 * a direction and builds a path. It then deletes the old ducts and inner fittings, creates new
 * segments through the shared routing coordination service, and connects them to the kept end
 * fittings. The coordination service is reset before each pick and gets the first duct's
 * structural parameters before routing.
 */
using ObteRo.Application.Busduct;
using ObteRo.Application.Guideline;
using ObteRo.Application.Notification;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.UnitOfWork;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StretchRouting;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Geometry;

namespace ObteRo.Application.Routing;

/// <summary>
/// Subclasses supply the two direction prompts and may override the path adjustment hook and the
/// rounding flag. Validation, deletion, route creation and connection are shared. The rounding flag
/// defaults to false, so rounding and list extension only happen in a subclass that overrides it.
/// </summary>
public abstract class StretchRouteApplicationServiceBase
{
    private readonly IRoutingComponentRepository _routingComponentRepository;
    private readonly BusductApplicationService _busductApplicationService;
    private readonly ConnectorComponentApplicationService _connectorComponentApplicationService;
    private readonly IStretchPathBuilder _stretchPathBuilder;
    private readonly IStretchRouteCreator _stretchRouteCreator;
    private readonly IDuctRepository _ductRepository;
    private readonly IConnectorRepository _connectorRepository;
    /// <summary>
    /// Set only by Execute and invoked on every read of UseDirectEndPoint. The caller's current
    /// choice is therefore read when the path is adjusted, not when Execute started.
    /// </summary>
    private Func<bool> _getUseDirectEndPoint;
    /// <summary>
    /// Same pattern for the span in millimetres. A value of 0 or less leaves the built path's end
    /// segment unchanged.
    /// </summary>
    private Func<double> _getRouteLengthMm;

    protected StretchRouteApplicationServiceBase(
        IUnitOfWork unitOfWork,
        GuidelineApplicationService guidelineService,
        IRoutingComponentRepository routingComponentRepository,
        RoutingCoordinationApplicationService routingCoordinationService,
        BusductApplicationService busductApplicationService,
        ConnectorComponentApplicationService connectorComponentApplicationService,
        IStretchPathBuilder stretchPathBuilder,
        IStretchComponentRepository stretchComponentRepository,
        IStretchRouteCreator stretchRouteCreator,
        IDuctRepository ductRepository,
        IConnectorRepository connectorRepository,
        INotificationService notificationService)
    {
        // Any null dependency throws here before any field or property is assigned.
        ArgumentNullException.ThrowIfNull(unitOfWork);
        ArgumentNullException.ThrowIfNull(guidelineService);
        ArgumentNullException.ThrowIfNull(routingComponentRepository);
        ArgumentNullException.ThrowIfNull(routingCoordinationService);
        ArgumentNullException.ThrowIfNull(busductApplicationService);
        ArgumentNullException.ThrowIfNull(connectorComponentApplicationService);
        ArgumentNullException.ThrowIfNull(stretchPathBuilder);
        ArgumentNullException.ThrowIfNull(stretchComponentRepository);
        ArgumentNullException.ThrowIfNull(stretchRouteCreator);
        ArgumentNullException.ThrowIfNull(ductRepository);
        ArgumentNullException.ThrowIfNull(connectorRepository);
        ArgumentNullException.ThrowIfNull(notificationService);

        UnitOfWork = unitOfWork;
        GuidelineService = guidelineService;
        _routingComponentRepository = routingComponentRepository;
        RoutingCoordinationService = routingCoordinationService;
        _busductApplicationService = busductApplicationService;
        _connectorComponentApplicationService = connectorComponentApplicationService;
        _stretchPathBuilder = stretchPathBuilder;
        StretchComponentRepository = stretchComponentRepository;
        _stretchRouteCreator = stretchRouteCreator;
        // The axis calculation service is created here rather than injected, so each instance of
        // this class has its own.
        AxisCalculationService = new StretchAxisCalculationService();
        _ductRepository = ductRepository;
        _connectorRepository = connectorRepository;
        NotificationService = notificationService;
    }

    /// <summary>
    /// バスダクトが選択された時に発火する通知（方向制約ミラー生成用）
    /// </summary>
    public Action<IReadOnlyList<RoutingBusductEntity>> OnDuctsSelected { get; set; }

    protected IUnitOfWork UnitOfWork { get; }
    protected GuidelineApplicationService GuidelineService { get; }
    protected RoutingCoordinationApplicationService RoutingCoordinationService { get; }
    protected IStretchComponentRepository StretchComponentRepository { get; }
    protected StretchAxisCalculationService AxisCalculationService { get; }
    /// <summary>
    /// Execute assigns both delegates, so before that the defaults apply: direct end point mode and
    /// a route length of 0.
    /// </summary>
    protected bool UseDirectEndPoint => _getUseDirectEndPoint?.Invoke() ?? true;
    protected double RouteLengthMm => _getRouteLengthMm?.Invoke() ?? 0;
    protected INotificationService NotificationService { get; }

    /// <summary>
    /// ドラッグ短手オフセットおよび30度ロジック直線化用のオフセット丸め（100mm）を適用するか。
    /// 配管（Pipe）は 100mm が設計配管心間距離であり一律の丸め適用により短手方向に余計なオフセットが乗るため、
    /// Pipe 用サービスのみ false を返す。バスダクトは true のまま。
    /// </summary>
    protected virtual bool ShouldApplyDragStretchThresholdRounding => false;

    /// <summary>
    /// ストレッチ実行
    /// </summary>
    /// <param name="getUseDirectEndPoint">終点計算方式取得関数（true=直値、false=配管長指定）</param>
    /// <param name="getRouteLengthMm">スパン取得関数（mm単位）</param>
    public void Execute(Func<bool> getUseDirectEndPoint, Func<double> getRouteLengthMm)
    {
        // Both delegates are required even though the properties have fallbacks. The fallbacks
        // only matter before the first Execute.
        ArgumentNullException.ThrowIfNull(getUseDirectEndPoint);
        ArgumentNullException.ThrowIfNull(getRouteLengthMm);

        // The delegates are stored rather than read once, so the properties re-invoke them for
        // each stretch in the loop. A later Execute call replaces them.
        _getUseDirectEndPoint = getUseDirectEndPoint;
        _getRouteLengthMm = getRouteLengthMm;

        // Picking repeats until the user picks nothing, cancels, or an error ends the loop. Each
        // completed stretch returns here for the next pick.
        while (true)
        {
            try
            {
                // Coordination state from the previous pass is reset so route creation starts with
                // no leftover routed components.
                RoutingCoordinationService.Reset();

                // Guidelines left from an earlier pick are removed in their own unit-of-work step
                // before the next selection prompt.
                ClearGuidelinesWithTransaction();

                IReadOnlyList<IRoutingComponent> pickedComponents =
                    _routingComponentRepository.SelectRoutingComponents();

                // An empty pick is the normal way to leave the loop, with no rollback and no
                // message.
                if (pickedComponents.Count == 0)
                {
                    break;
                }

                // Only components whose Type is Duct and that are RoutingBusductEntity are kept,
                // and other picked components are dropped. For example, a pick of two ducts and
                // one elbow continues as a two-duct stretch.
                List<RoutingBusductEntity> selectedDucts =
                [
                    .. pickedComponents.Where(c =>
                        c.Type == ComponentType.Duct && c is RoutingBusductEntity)
                        .Cast<RoutingBusductEntity>()
                ];

                if (selectedDucts.Count == 0)
                {
                    // A pick with no busducts is skipped without a message, and the user is asked
                    // to pick again.
                    continue;
                }

                // Raised before the direction prompt so that subscribers can prepare for the
                // selection.
                OnDuctsSelected?.Invoke(selectedDucts);

                // Structural parameters for the new route are always taken from the first selected
                // duct, including in the multi-duct case.
                IRoutingComponent firstComponent = selectedDucts[0];

                // A single duct is stretched between its own fittings. Two or more ducts must form
                // one continuous run, which the multi-duct flow checks.
                if (selectedDucts.Count == 1)
                {
                    ExecuteSingleDuctStretch(selectedDucts[0], firstComponent);
                }
                else
                {
                    ExecuteMultipleDuctsStretch(selectedDucts, firstComponent);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation thrown from any prompt undoes pending work, removes guidelines
                // and ends the loop without a message.
                UnitOfWork.Rollback();

                ClearGuidelinesWithTransaction();
                break;
            }
            catch (InvalidStretchRouteException ex)
            {
                // Invalid-route errors show the exception's message to the user and end the loop
                // instead of propagating.
                UnitOfWork.Rollback();

                ClearGuidelinesWithTransaction();

                NotificationService.Show("エラー", ex.Message);
                break;
            }
            catch (Exception)
            {
                // Any other exception is rolled back and cleaned up here, then rethrown unchanged.
                // When it comes from inside a flow, that flow's own handler has already rolled
                // back its group.
                UnitOfWork.Rollback();

                ClearGuidelinesWithTransaction();
                throw;
            }
        }
    }

    /// <summary>
    /// 単一バスダクトのストレッチ実行
    /// </summary>
    private void ExecuteSingleDuctStretch(RoutingBusductEntity ductEntity, IRoutingComponent firstComponent)
    {
        // 上流・下流コネクタ部材を取得
        ConnectorComponentEntityBase upstreamComponent = StretchComponentRepository.GetFirstConnectedComponent(ductEntity, true);
        // True asks for the upstream side and false for the downstream side. The other repository
        // calls in this class use the same flag convention.
        ConnectorComponentEntityBase downstreamComponent = StretchComponentRepository.GetFirstConnectedComponent(ductEntity, false);

        // The stretch needs a fitting on both sides, because the rebuilt run is placed between
        // them.
        if (upstreamComponent == null || downstreamComponent == null)
        {
            // A missing fitting stops the stretch before any group is opened, so nothing has to be
            // rolled back and Execute asks for a new pick.
            NotificationService.Show("注意", "上流または下流に接続部材がありません。別のバスダクトを選択してください。");
            return;
        }

        // ストレッチ範囲内の接続部材の整合性チェック（一致時のみ方向決定に進む）
        string inconsistencyError = ValidateConnectorComponentsForStretchRange(ductEntity, ductEntity, false);
        // Validation passes false and so checks the plain required lists. The rounding-based
        // extension from GetEffectiveConnectorComponentsForStretch only applies once the stretch
        // itself runs.
        if (inconsistencyError is not null)
        {
            NotificationService.Show("注意", inconsistencyError);
            return;
        }

        // 軸制限チェック
        var (allowX, allowY) = AxisCalculationService.CalculateAllowedAxes(upstreamComponent, downstreamComponent);
        // If neither axis is allowed, no direction could be accepted, so the prompt is never
        // shown.
        if (!allowX && !allowY)
        {
            // Returning here also happens before the group opens, so the model is left as it was.
            NotificationService.Show("注意", "ストレッチが出来ないルートが選択されました。");
            return;
        }


        // バスダクトの中間点を計算（バスダクトは直線なので、中間点は始点と終点の中間）
        // トランザクションでラップ（atomicにする）
        // グループ化を使用して複数の操作を集約
        UnitOfWork.BeginGroup("StretchRoute");
        // The group spans initialisation, the direction prompt and the stretch, so a failure in
        // any step rolls them back together. The catch below rolls back and rethrows so that
        // Execute can also handle the exception.
        try
        {
            // The midpoint becomes the guideline base point passed to direction selection.
            var ductMidPoint = UnitOfWork.Execute("InitializeStretch", () =>
            {
                // ストレッチ用ルート生成の布局パターンで使用
                RoutingCoordinationService.SetStructuralParameters(
                    firstComponent.Model,
                    firstComponent.WiringSystem,
                    firstComponent.Material,
                    firstComponent.RatedCurrent,
                    firstComponent.RatedVoltage);

                // The midpoint is computed in the same step as the parameter setup and comes back
                // as the step's result.
                return CalculateDuctMidPoint(ductEntity);
            });

            // 方向選択（パターン毎はサブクラスに委譲）
            var direction = SelectDirectionForSingleDuct(ductEntity, ductMidPoint, upstreamComponent, downstreamComponent);

            // A null or zero direction means cancel. Guidelines are cleared inside the group
            // before it is rolled back, so nothing from this attempt remains.
            if (direction == null || direction.IsZero())
            {
                // ストレッチ中止の場合も、誘導線をクリア
                UnitOfWork.Execute("ClearGuidelines", GuidelineService.ClearAll);
                // After rollback the method returns normally, so Execute goes on to the next pick
                // instead of ending the loop.
                UnitOfWork.RollbackGroup();
                return;
            }

            // ストレッチ処理（削除を含む）もトランザクションでラップ
            UnitOfWork.Execute("StretchRoute", () =>
            {
                // 誘導線をクリア（確定処理の一部）
                GuidelineService.ClearAll();

                // The boolean result comes back through Execute but is not inspected here. A false
                // result is returned before any deletion, so the group then commits with only the
                // guideline clearing applied.
                return ContinueFullStretchWithDirection(ductEntity, direction);
            });

            // The group commits only after both steps finish, so deletion and route creation form
            // one unit.
            UnitOfWork.CommitGroup();
        }
        catch
        {
            UnitOfWork.RollbackGroup();
            throw;
        }
    }

    /// <summary>
    /// 単一バスダクトのストレッチ方向選択（パターン固有）。キャンセル時は null。
    /// </summary>
    protected abstract DirectionValueObject SelectDirectionForSingleDuct(
        RoutingBusductEntity ductEntity,
        PositionValueObject guidelineBasePoint,
        ConnectorComponentEntityBase upstreamComponent,
        ConnectorComponentEntityBase downstreamComponent);

    /// <summary>
    /// 複数バスダクトのストレッチ方向選択（パターン固有）。キャンセル時は null。
    /// </summary>
    protected abstract DirectionValueObject SelectDirectionForMultipleDucts(
        IReadOnlyList<RoutingBusductEntity> ducts,
        IReadOnlyList<IReadOnlyList<RoutingBusductEntity>> groupedDucts,
        ConnectorComponentEntityBase upstreamComponent,
        ConnectorComponentEntityBase downstreamComponent);

    /// <summary>
    /// 複数バスダクトのストレッチ実行
    /// </summary>
    private void ExecuteMultipleDuctsStretch(
        IReadOnlyList<RoutingBusductEntity> ducts,
        IRoutingComponent firstComponent)
    {
        // 連続したバスダクトを順序付けて取得
        IReadOnlyList<RoutingBusductEntity> orderedDucts = StretchComponentRepository.GetOrderedDuctsIfContinuous(ducts);

        // Null means the picked ducts do not form one continuous run.
        if (orderedDucts == null)
        {
            // No group is open yet, so returning here leaves no changes and Execute asks for a new
            // pick.
            NotificationService.Show("注意", "連続したバスダクトを選択してください");
            return;
        }

        // Ordering sets the direction: the upstream fitting comes from the first duct and the
        // downstream fitting from the last.
        ConnectorComponentEntityBase upstreamComponent =
            StretchComponentRepository.GetFirstConnectedComponent(orderedDucts[0], true);
        // orderedDucts[^1] is the last duct of the run. For a run D1, D2, D3 the fittings come
        // from D1's upstream side and D3's downstream side.
        ConnectorComponentEntityBase downstreamComponent =
            StretchComponentRepository.GetFirstConnectedComponent(orderedDucts[^1], false);

        if (upstreamComponent == null || downstreamComponent == null)
        {
            NotificationService.Show("注意", "上流または下流に接続部材がありません。別のバスダクトを選択してください。");
            return;
        }

        // ストレッチ範囲内の接続部材の整合性チェック（一致時のみ方向決定に進む）
        string inconsistencyError = ValidateConnectorComponentsForStretchRange(orderedDucts[0], orderedDucts[^1], false);
        // Only the two end ducts of the run are checked here. Fittings between the ducts are not
        // part of this check.
        if (inconsistencyError is not null)
        {
            NotificationService.Show("注意", inconsistencyError);
            return;
        }

        // バスダクトを方向ごとにグループ化（軸判定が必要なためここで実施）
        IReadOnlyList<IReadOnlyList<RoutingBusductEntity>> groupedDucts =
            StretchComponentRepository.GroupDuctsByDirection(orderedDucts);

        // 3曲げ以上チェック
        if (groupedDucts.Count - 1 >= 3)
        {
            // Each change of direction between groups counts as one bend. Four groups mean three
            // bends and are rejected, while three groups (two bends) pass.
            NotificationService.Show("注意", "3曲げ以上の系統はストレッチできません。");
            return;
        }

        // 軸制限チェック
        var (allowX, allowY) = AxisCalculationService.CalculateAllowedAxes(upstreamComponent, downstreamComponent);
        // The axis check comes after the bend check, so a run with too many bends gets the bend
        // message even when no axis would be allowed.
        if (!allowX && !allowY)
        {
            NotificationService.Show("注意", "ストレッチが出来ないルートが選択されました。");
            return;
        }

        // トランザクションでラップ（atomicにする）
        // グループ化を使用して複数の操作を集約
        UnitOfWork.BeginGroup("StretchRoute");
        // Unlike the single-duct flow, no midpoint is computed. The subclass receives the ordered
        // and grouped ducts instead of a base point.
        try
        {
            // ストレッチ用ルート生成の布局パターンで使用
            UnitOfWork.Execute("InitializeStretch", () =>
            {
                // 構造パラメータをコンテキストに設定
                RoutingCoordinationService.SetStructuralParameters(
                    firstComponent.Model,
                    firstComponent.WiringSystem,
                    firstComponent.Material,
                    firstComponent.RatedCurrent,
                    firstComponent.RatedVoltage);
            });

            // 方向選択（パターン毎はサブクラスに委譲）
            DirectionValueObject direction = SelectDirectionForMultipleDucts(orderedDucts, groupedDucts, upstreamComponent, downstreamComponent);

            if (direction == null || direction.IsZero())
            {
                // ストレッチ中止の場合も、誘導線をクリア
                UnitOfWork.Execute("ClearGuidelines", GuidelineService.ClearAll);
                // As in the single-duct flow, a null or zero direction rolls back the group and
                // returns to Execute's loop.
                UnitOfWork.RollbackGroup();
                return;
            }

            // ストレッチ処理（削除を含む）もトランザクションでラップ
            UnitOfWork.Execute("StretchRoute", () =>
            {
                // 誘導線をクリア（確定処理の一部）
                GuidelineService.ClearAll();

                // The ordered list is passed on, so the first and last ducts in the continuation
                // match the ends used for validation.
                return ContinueMultipleDuctsStretchWithDirection(orderedDucts, direction);
            });

            UnitOfWork.CommitGroup();
        }
        catch
        {
            UnitOfWork.RollbackGroup();
            throw;
        }
    }

    /// <summary>
    /// 方向確定後のストレッチ処理（単一バスダクト）
    /// </summary>
    protected bool ContinueFullStretchWithDirection(RoutingBusductEntity ductEntity, DirectionValueObject direction)
    {
        // When rounding is on, the effective lists may extend beyond the required ones. The last
        // element of each list becomes the end fitting that is kept and reconnected.
        IReadOnlyList<ConnectorComponentEntityBase> upstreamPickConnectorComponents = GetEffectiveConnectorComponentsForStretch(ductEntity, true);
        IReadOnlyList<ConnectorComponentEntityBase> downstreamPickConnectorComponents = GetEffectiveConnectorComponentsForStretch(ductEntity, false);

        // Each side needs at least two components, the deleted ones plus the reused end. Returning
        // false here happens before any deletion.
        if (upstreamPickConnectorComponents.Count < 2 || downstreamPickConnectorComponents.Count < 2)
        {
            return false;
        }

        // パスを構築
        StretchPathValueObject pathValue = _stretchPathBuilder.BuildPath(
            upstreamPickConnectorComponents, downstreamPickConnectorComponents, direction, null, false, false);

        // An invalid path returns false before anything is deleted.
        if (!pathValue.IsValid)
        {
            return false;
        }

        // UseDirectEndPoint=falseかつRouteLengthMm>0の場合、終点の前の線長を調整
        if (!UseDirectEndPoint && RouteLengthMm > 0)
        {

            // The end segment is adjusted only in length mode with a positive span. In direct
            // mode, or with a span of 0 or less, the builder's end point is kept.
            pathValue = pathValue.AdjustEndSegmentLength(RouteLengthMm);
        }

        // 削除対象を取得（常に削除を実行、接続しない指定でも接続先の部材を削除する）
        var (upstreamDucts, downstreamDucts) = GetDuctsBetweenConnectorComponents(
            upstreamPickConnectorComponents, downstreamPickConnectorComponents);

        // 部材を削除（常に削除を実行）
        ConnectorComponentEntityBase upstreamEndComponent = upstreamPickConnectorComponents[upstreamPickConnectorComponents.Count - 1];
        // The last element of each list is the fitting that survives deletion and anchors the new
        // route.
        ConnectorComponentEntityBase downstreamEndComponent = downstreamPickConnectorComponents[downstreamPickConnectorComponents.Count - 1];
        // Old segments are deleted before the route is created, so the new route does not meet the
        // old geometry.
        DeleteOldComponents(new[] { ductEntity }, upstreamDucts, downstreamDucts, upstreamPickConnectorComponents, downstreamPickConnectorComponents);

        // パスに沿ってルートを生成
        IReadOnlyList<PositionValueObject> adjustedPathPoints = AdjustPathPointsBeforeRouteCreation(
            pathValue.Points,
            upstreamEndComponent,
            downstreamEndComponent,
            direction);

        // Path adjustment runs after deletion and before creation. It receives the end fittings so
        // that the hook can decide by the upstream end's model.
        CreateRouteAlongPath(adjustedPathPoints, upstreamEndComponent, downstreamEndComponent);

        // ルートが生成された後、接続元と接続先があるかチェックし、あれば接続処理を行う
        RoutingCoordinationService.ConnectComponents();

        // 接続元・接続先が考慮される部材であれば、Connectメソッドで繋げる
        ConnectToEndComponents(upstreamEndComponent, downstreamEndComponent);

        // True means the path was valid and route creation was attempted. A segment failing inside
        // CreateRouteAlongPath does not change this result.
        return true;
    }

    /// <summary>
    /// 方向確定後のストレッチ処理（複数バスダクト）
    /// </summary>
    protected bool ContinueMultipleDuctsStretchWithDirection(
        IReadOnlyList<RoutingBusductEntity> selectedDucts,
        DirectionValueObject direction)
    {
        // Selected ducts must already be in run order. Index 0 supplies the upstream side and the
        // last index supplies the downstream side.
        IDuctEntity firstDuct = selectedDucts[0];
        IDuctEntity lastDuct = selectedDucts[^1];

        // 上流・下流の部材リストを取得
        IReadOnlyList<ConnectorComponentEntityBase> upstreamPickConnectorComponents = GetEffectiveConnectorComponentsForStretch(firstDuct, true);
        IReadOnlyList<ConnectorComponentEntityBase> downstreamPickConnectorComponents = GetEffectiveConnectorComponentsForStretch(lastDuct, false);

        if (upstreamPickConnectorComponents.Count < 2 || downstreamPickConnectorComponents.Count < 2)
        {
            return false;
        }

        // 選択範囲内の部材を取得（順序保持）
        IReadOnlyList<ConnectorComponentEntityBase> betweenConnectorComponents = StretchComponentRepository.GetComponentsBetween(firstDuct, lastDuct);

        // 始点・終点バスダクトの軸平行判定
        bool isStartDuctParallel = firstDuct.GetAxisDirection().IsParallelTo(direction);
        // Whether each end duct already runs along the chosen direction is passed to the path
        // builder, together with the fittings between the ducts.
        bool isEndDuctParallel = lastDuct.GetAxisDirection().IsParallelTo(direction);

        // パスを構築
        StretchPathValueObject pathValue = _stretchPathBuilder.BuildPath(
            upstreamPickConnectorComponents, downstreamPickConnectorComponents, direction, betweenConnectorComponents,
            isStartDuctParallel, isEndDuctParallel);

        if (!pathValue.IsValid)
        {
            return false;
        }

        // UseDirectEndPoint=falseかつRouteLengthMm>0の場合、終点の前の線長を調整
        if (!UseDirectEndPoint && RouteLengthMm > 0)
        {

            pathValue = pathValue.AdjustEndSegmentLength(RouteLengthMm);
        }

        // 削除対象を取得（常に削除を実行、接続しない指定でも接続先の部材を削除する）
        var (upstreamDucts, downstreamDucts) = GetDuctsBetweenConnectorComponents(
            upstreamPickConnectorComponents, downstreamPickConnectorComponents, betweenConnectorComponents);

        // 部材を削除（常に削除を実行）
        ConnectorComponentEntityBase upstreamEndComponent = upstreamPickConnectorComponents[upstreamPickConnectorComponents.Count - 1];
        ConnectorComponentEntityBase downstreamEndComponent = downstreamPickConnectorComponents[downstreamPickConnectorComponents.Count - 1];
        // The between fittings are passed as well, so fittings inside the selected run are deleted
        // under the same shape rule as the side lists.
        DeleteOldComponents(selectedDucts, upstreamDucts, downstreamDucts, upstreamPickConnectorComponents, downstreamPickConnectorComponents, betweenConnectorComponents);

        // パスに沿ってルートを生成

        IReadOnlyList<PositionValueObject> adjustedPathPoints = AdjustPathPointsBeforeRouteCreation(
            pathValue.Points,
            upstreamEndComponent,
            downstreamEndComponent,
            direction);

        // The same creation and connection sequence as in the single-duct flow follows from here.
        CreateRouteAlongPath(adjustedPathPoints, upstreamEndComponent, downstreamEndComponent);

        // ルートが生成された後、接続元と接続先があるかチェックし、あれば接続処理を行う
        RoutingCoordinationService.ConnectComponents();

        // 接続元・接続先が考慮される部材であれば、Connectメソッドで繋げる
        ConnectToEndComponents(upstreamEndComponent, downstreamEndComponent);

        return true;
    }

    /// <summary>
    /// ストレッチ範囲内の接続部材が上流・下流ともに揃っているかをチェックする。
    /// 不足時はエラーメッセージを返し、揃っている場合は null を返す。
    /// </summary>
    protected string ValidateConnectorComponentsForStretchRange(IDuctEntity upstreamDuct, IDuctEntity downstreamDuct, bool useEffectiveComponents)
    {
        // useEffectiveComponents chooses between the rounding-extended lists and the plain
        // required lists. Both callers in this class pass false.
        IReadOnlyList<ConnectorComponentEntityBase> upstreamList = useEffectiveComponents ? GetEffectiveConnectorComponentsForStretch(upstreamDuct, true) : StretchComponentRepository.GetRequiredConnectorComponentsForStretch(upstreamDuct, true);
        IReadOnlyList<ConnectorComponentEntityBase> downstreamList = useEffectiveComponents ? GetEffectiveConnectorComponentsForStretch(downstreamDuct, false) : StretchComponentRepository.GetRequiredConnectorComponentsForStretch(downstreamDuct, false);

        // Fewer than two components on a side means that side cannot be stretched. The message
        // says whether one side or both are short.
        bool isUpstreamShort = upstreamList.Count < 2;
        bool isDownstreamShort = downstreamList.Count < 2;

        // Example: an upstream count of 1 and a downstream count of 3 give the upstream-only
        // message, while counts of 2 and 2 return null.
        if (isUpstreamShort && isDownstreamShort)
        {
            return "上流側・下流側ともに接続部材が不足しています。別のバスダクトを選択してください。";
        }
        if (isUpstreamShort)
        {
            return "上流側の接続部材が不足しています。別のバスダクトを選択してください。";
        }
        if (isDownstreamShort)
        {
            return "下流側の接続部材が不足しています。別のバスダクトを選択してください。";
        }

        // Null is the success signal, and callers show any non-null string as a notice.
        return null;
    }

    /// <summary>
    /// バスダクトの中間点を計算（バスダクトは直線なので、中間点は始点と終点の中間）
    /// </summary>
    protected static PositionValueObject CalculateDuctMidPoint(RoutingBusductEntity duct)
    {
        // Example: start (0, 0, 0) and end (10, 4, 2) give the midpoint (5, 2, 1).
        PositionValueObject start = duct.Start;
        PositionValueObject end = duct.End;
        return new PositionValueObject(
            (start.X + end.X) / 2.0,
            (start.Y + end.Y) / 2.0,
            (start.Z + end.Z) / 2.0);
    }

    /// <summary>
    /// 複数バスダクトの中間点を計算（全バスダクトの中間点の平均）
    /// </summary>
    protected static PositionValueObject CalculateDuctsMidPoint(IReadOnlyList<RoutingBusductEntity> ducts)
    {
        // With an empty list the origin is returned, which also avoids dividing by zero.
        if (ducts.Count == 0)
        {
            return new PositionValueObject(0, 0, 0);
        }

        // Each duct's midpoint counts equally, whatever the duct's length. Midpoints (0, 0, 0) and
        // (10, 0, 0) average to (5, 0, 0) even if the first duct is much longer.
        double totalX = 0;
        double totalY = 0;
        double totalZ = 0;

        foreach (RoutingBusductEntity duct in ducts)
        {
            double midX = (duct.Start.X + duct.End.X) / 2.0;
            double midY = (duct.Start.Y + duct.End.Y) / 2.0;
            double midZ = (duct.Start.Z + duct.End.Z) / 2.0;

            totalX += midX;
            totalY += midY;
            totalZ += midZ;
        }

        int count = ducts.Count;
        return new PositionValueObject(totalX / count, totalY / count, totalZ / count);
    }

    /// <summary>
    /// 基準点とクリック位置から指定された線長のエンド点を計算
    /// </summary>
    /// <param name="basePosition">基準点（始点または中間点）</param>
    /// <param name="clickPosition">クリック位置（方向決定用）</param>
    /// <param name="lengthMm">線長（mm単位）</param>
    /// <returns>計算されたエンド点</returns>
    protected static PositionValueObject CalculateEndPointByLength(
        PositionValueObject basePosition,
        PositionValueObject clickPosition,
        double lengthMm)
    {
        // 方向ベクトルを計算
        double dx = clickPosition.X - basePosition.X;
        double dy = clickPosition.Y - basePosition.Y;
        double dz = clickPosition.Z - basePosition.Z;

        // ベクトルの大きさを計算
        double magnitude = Math.Sqrt(dx * dx + dy * dy + dz * dz);

        // ベクトルが0の場合は、クリック位置をそのまま返す
        if (magnitude < 1e-9)
        {
            return clickPosition;
        }

        // mmをfeetに変換
        double lengthFeet = lengthMm / UnitConstants.MmPerFt;

        // 正規化して指定された長さを掛ける
        double ratio = lengthFeet / magnitude;
        // Only the direction toward the click matters, and the base point is moved lengthFeet
        // along it. Coordinates are in feet, while the length argument is in millimetres. Example:
        // base (0, 0, 0), click (2, 0, 0) and a length equal to one MmPerFt give a ratio of 0.5
        // and the end point (1, 0, 0).
        double endX = basePosition.X + dx * ratio;
        double endY = basePosition.Y + dy * ratio;
        double endZ = basePosition.Z + dz * ratio;

        return new PositionValueObject(endX, endY, endZ);
    }

    /// <summary>
    /// バスダクトの局所座標系を取得
    /// </summary>
    protected static (DirectionValueObject XDirection, DirectionValueObject YDirection, DirectionValueObject ZDirection)
        GetDuctLocalCoordinateSystem(RoutingBusductEntity duct)
    {
        // The primary connector alone defines the frame. The axes are used as the connector
        // supplies them, so the result is only orthonormal when its plane normal and direction are
        // perpendicular unit vectors.
        ConnectorEntity primaryConnector = duct.PrimaryConnector;
        DirectionValueObject xAxis = primaryConnector.PlaneNormal;
        DirectionValueObject zAxis = primaryConnector.Direction;
        // Y is Z crossed with X, which makes the local frame right-handed from the connector's
        // plane normal and direction.
        DirectionValueObject yAxis = zAxis.CrossProduct(xAxis);
        return (xAxis, yAxis, zAxis);
    }

    /// <summary>
    /// ガイドラインをクリア（トランザクション管理付き）
    /// </summary>
    protected void ClearGuidelinesWithTransaction()
    {
        // Runs as its own unit-of-work step. Execute calls it before each pick and again in every
        // exception handler.
        UnitOfWork.Execute("ClearGuidelines", GuidelineService.ClearAll);
    }

    /// <summary>
    /// ストレッチに必要な接続部材を取得し、末尾の部材が畳み込み可能な間は隣接する部材を追加して、最終的な接続部材リストを取得する
    /// </summary>
    protected IReadOnlyList<ConnectorComponentEntityBase> GetEffectiveConnectorComponentsForStretch(
        IDuctEntity duct,
        bool isUpstream)
    {
        IReadOnlyList<ConnectorComponentEntityBase> initialComponents =
            StretchComponentRepository.GetRequiredConnectorComponentsForStretch(duct, isUpstream);

        // Without rounding, or when there are no components, the required list is returned
        // unchanged.
        if (!ShouldApplyDragStretchThresholdRounding || initialComponents.Count == 0)
        {
            // With the default flag value false, this always returns the required list, so
            // effective and required lists are then the same.
            return initialComponents;
        }

        // A copy is taken so that the appends below do not change the list the repository
        // returned.
        List<ConnectorComponentEntityBase> resolved = [.. initialComponents];

        // The list grows past its end while the last component can collapse within the 100 mm
        // threshold. It stops at model レース, at a component that cannot collapse, or when there is
        // no neighbour. The current list is passed in so components already added are not picked
        // again.
        while (resolved.Count > 0)
        {
            ConnectorComponentEntityBase lastComponent = resolved[^1];
            ComponentShape lastShape = lastComponent.Shape;

            if (lastComponent.Model == ComponentModel.レース ||
                !StretchUnitCollapseDomainService.IsCollapsible(lastShape, lastComponent.Position, lastComponent.PrimaryConnector, lastComponent.SecondaryConnector, StretchUnitCollapseDomainService.DefaultThresholdMm))
            {
                break;
            }

            ConnectorComponentEntityBase nextComponent = StretchComponentRepository.GetAdjacentStretchComponent(lastComponent, isUpstream, resolved);
            if (nextComponent is null)
            {
                break;
            }

            // Example: required [A, B] where B is collapsible. The adjacent C is appended, and if
            // C is not collapsible the result is [A, B, C]. C then becomes the kept end fitting,
            // and A and B become deletion candidates.
            resolved.Add(nextComponent);
        }

        return resolved;
    }

    /// <summary>
    /// 基準コネクタ部材（エンド部材）確定後、ルート生成命令より前に点列を調整する仮想フック。
    /// 既定実装: <see cref="ShouldApplyDragStretchThresholdRounding"/> が false の場合（配管など）は無調整で返す。
    /// バスダクト等では <see cref="StretchDragThresholdRoundingDomainService"/> の丸め処理を適用する。
    /// </summary>
    protected virtual IReadOnlyList<PositionValueObject> AdjustPathPointsBeforeRouteCreation(
        IReadOnlyList<PositionValueObject> pathPoints,
        ConnectorComponentEntityBase upstreamEndComponent,
        ConnectorComponentEntityBase downstreamEndComponent,
        DirectionValueObject direction)
    {
        // These checks run even when rounding is off, so callers and overrides must pass non-null
        // arguments in every case.
        ArgumentNullException.ThrowIfNull(pathPoints);
        ArgumentNullException.ThrowIfNull(upstreamEndComponent);
        ArgumentNullException.ThrowIfNull(downstreamEndComponent);
        ArgumentNullException.ThrowIfNull(direction);

        // Rounding is skipped when the upstream end has model レース, as well as when rounding is
        // off.
        if (!ShouldApplyDragStretchThresholdRounding || upstreamEndComponent.Model == ComponentModel.レース)
        {
            return pathPoints;
        }

        // The 100 mm step matches the threshold used when collapsing components.
        return StretchDragThresholdRoundingDomainService.RoundShortAxisOffsetAndStraighten(
            pathPoints, direction, StretchDragThresholdRoundingDomainService.DefaultThresholdMm);
    }

    /// <summary>
    /// ストレッチ前の古いルートを削除
    /// </summary>
    private void DeleteOldComponents(
        IReadOnlyList<RoutingBusductEntity> selectedDucts,
        IReadOnlyList<IDuctEntity> upstreamDuctsBetweenConnectorComponents,
        IReadOnlyList<IDuctEntity> downstreamDuctsBetweenConnectorComponents,
        IReadOnlyList<ConnectorComponentEntityBase> upstreamPickConnectorComponents,
        IReadOnlyList<ConnectorComponentEntityBase> downstreamPickConnectorComponents,
        IReadOnlyList<ConnectorComponentEntityBase> betweenConnectorComponents = null)
    {
        // 選択されたバスダクトを削除
        foreach (RoutingBusductEntity duct in selectedDucts)
        {
            // Ducts are deleted before fittings. The selected ducts are deleted without regard to
            // the shape rule that filters fittings.
            _ductRepository.Delete(duct);
        }

        // 上流・下流の古いルートを削除（選択範囲内のバスダクトを含む）
        foreach (IDuctEntity duct in upstreamDuctsBetweenConnectorComponents)
        {
            _ductRepository.Delete(duct);
        }

        foreach (IDuctEntity duct in downstreamDuctsBetweenConnectorComponents)
        {
            _ductRepository.Delete(duct);
        }

        // 上流・下流の接続部材を削除
        // 最後の部材は再利用するため、削除しない
        for (int i = 0; i < upstreamPickConnectorComponents.Count - 1; i++)
        {
            // The loop stops one short of the end, so the last fitting is kept. For [A, B, C], A
            // and B are candidates and C is reused.
            ConnectorComponentEntityBase component = upstreamPickConnectorComponents[i];
            // Fittings with the shapes 端, 終 or その他 are kept even when they lie before the end.
            if (!IsTerminalOrOtherShape(component.Shape))
            {
                StretchComponentRepository.Delete(component);
            }
        }

        for (int i = 0; i < downstreamPickConnectorComponents.Count - 1; i++)
        {
            ConnectorComponentEntityBase component = downstreamPickConnectorComponents[i];
            if (!IsTerminalOrOtherShape(component.Shape))
            {
                StretchComponentRepository.Delete(component);
            }
        }

        // 範囲内の全体としての接続部材を削除
        if (betweenConnectorComponents is not null)
        {
            // Between components are deleted under the same shape rule, but they have no end
            // fitting to skip.
            foreach (var component in betweenConnectorComponents)
            {
                if (!IsTerminalOrOtherShape(component.Shape))
                {
                    StretchComponentRepository.Delete(component);
                }
            }
        }
    }

    private bool IsTerminalOrOtherShape(ComponentShape shape)
    {
        // These three shapes are excluded both from deletion and from the side-list duct lookup,
        // so no side-list duct is collected through them.
        return shape == ComponentShape.端 ||
               shape == ComponentShape.終 ||
               shape == ComponentShape.その他;
    }

    /// <summary>
    /// 部材間のバスダクトを取得（選択範囲内のバスダクトも含む）
    /// </summary>
    private (List<IDuctEntity> upstreamDucts, List<IDuctEntity> downstreamDucts)
        GetDuctsBetweenConnectorComponents(
            IReadOnlyList<ConnectorComponentEntityBase> upstreamPickConnectorComponents,
            IReadOnlyList<ConnectorComponentEntityBase> downstreamPickConnectorComponents,
            IReadOnlyList<ConnectorComponentEntityBase> betweenConnectorComponents = null)
    {
        var upstreamDucts = new List<IDuctEntity>();
        var downstreamDucts = new List<IDuctEntity>();

        // 上流の部材間のバスダクトを取得
        for (int i = 0; i < upstreamPickConnectorComponents.Count - 1; i++)
        {
            ConnectorComponentEntityBase component = upstreamPickConnectorComponents[i];
            if (!IsTerminalOrOtherShape(component.Shape))
            {
                // On the upstream side the duct is found through the primary connector, and on the
                // downstream side through the secondary connector.
                ConnectorEntity connector = _connectorRepository.GetConnectedConnector(component.PrimaryConnector);
                // A fitting with no connected connector, or a connector with no duct, is skipped
                // without error.
                if (connector != null)
                {
                    IDuctEntity duct = _ductRepository.FindByConnector(connector);
                    if (duct != null)
                    {
                        upstreamDucts.Add(duct);
                    }
                }
            }
        }

        // 下流の部材間のバスダクトを取得
        for (int i = 0; i < downstreamPickConnectorComponents.Count - 1; i++)
        {
            ConnectorComponentEntityBase component = downstreamPickConnectorComponents[i];
            if (!IsTerminalOrOtherShape(component.Shape))
            {
                ConnectorEntity connector = _connectorRepository.GetConnectedConnector(component.SecondaryConnector);
                if (connector != null)
                {
                    IDuctEntity duct = _ductRepository.FindByConnector(connector);
                    if (duct != null)
                    {
                        downstreamDucts.Add(duct);
                    }
                }
            }
        }

        // 選択範囲内の部材間のバスダクトを取得
        if (betweenConnectorComponents is not null)
        {
            // Unlike the side lists, between components are not filtered by shape here.
            foreach (var component in betweenConnectorComponents)
            {
                // Each between fitting is looked up through its secondary connector, the same way
                // as the downstream side.
                ConnectorEntity connector = _connectorRepository.GetConnectedConnector(component.SecondaryConnector);
                if (connector != null)
                {
                    IDuctEntity duct = _ductRepository.FindByConnector(connector);
                    if (duct != null)
                    {
                        // 範囲内の全体としての部材はすべて下流側のバスダクトと見なして削除対象に含める
                        downstreamDucts.Add(duct);
                    }
                }
            }
        }

        return (upstreamDucts, downstreamDucts);
    }

    /// <summary>
    /// パスに沿ってルートを生成
    /// </summary>
    private void CreateRouteAlongPath(
        IReadOnlyList<PositionValueObject> pathPoints,
        ConnectorComponentEntityBase upstreamEndComponent,
        ConnectorComponentEntityBase downstreamEndComponent)
    {
        // A route needs at least two points. Point 0 is not used, because the route starts from
        // the upstream end fitting's secondary connector.
        if (pathPoints.Count < 2)
        {
            // Example with four points p0 to p3: the first segment runs to p1, the loop adds p2,
            // and the final segment targets the downstream connector origin. p3 itself is never a
            // target. With exactly two points, only the first and final segments are created.
            return;
        }

        // 最初のルート：上流端部材から開始
        if (!RoutingCoordinationService.CreateFirstRouteFromConnectorStart(
                upstreamEndComponent.SecondaryConnector,
                pathPoints[1]))
        {
            // If the first segment from the upstream fitting fails, no further segments are
            // attempted and the method returns without signalling the caller.
            return;
        }

        // 中間点のルート
        for (int i = 2; i < pathPoints.Count - 1; i++)
        {
            // If any segment fails, the remaining segments are not created.
            if (!RoutingCoordinationService.CreateNextRoute(pathPoints[i]))
            {
                return;
            }
        }

        // 最後のルート：下流端部材へ
        if (pathPoints.Count >= 2)
        {
            // 下流部材のPrimaryConnectorの座標を使用して直線を生成
            PositionValueObject downstreamPosition = downstreamEndComponent.PrimaryConnector.Origin;
            // The route ends at the downstream primary connector origin, so the run meets the
            // fitting exactly.
            RoutingCoordinationService.CreateNextRoute(downstreamPosition);
        }
    }

    /// <summary>
    /// 端点部材への接続処理
    /// </summary>
    private void ConnectToEndComponents(
        ConnectorComponentEntityBase upstreamEndComponent,
        ConnectorComponentEntityBase downstreamEndComponent)
    {
        // This is read after creation, so it holds the components built during this pick, because
        // the coordination service was reset at the start of the pick.
        IReadOnlyList<IRoutingComponent> routedComponents = RoutingCoordinationService.RouteComponents;

        // 始点部材への接続
        if (routedComponents.Count > 0)
        {
            // The start fitting is connected only when the first routed component has two
            // connectors. The end connection is delegated to the coordination service.
            if (routedComponents[0] is IDualConnectorComponent firstComponent)
            {
                // Connects the kept upstream fitting's secondary connector to the first new
                // component's primary connector, which is the same connector CreateRouteAlongPath
                // started the route from.
                _connectorRepository.Connect(
                    upstreamEndComponent.SecondaryConnector,
                    firstComponent.PrimaryConnector);
            }
        }

        // 終点部材への接続
        RoutingCoordinationService.ConnectToEndComponent(downstreamEndComponent.PrimaryConnector);
    }
}
