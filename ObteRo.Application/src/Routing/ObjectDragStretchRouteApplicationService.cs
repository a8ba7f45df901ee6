/*
 * Starts and finishes a viewport-drag stretch for busducts the user has picked. BeginDragSelection
 * checks the selection and works out which stretch directions are allowed. It gathers the preview
 * inputs and starts an interactive session on the direction selector. The prepared ducts and first
 * component are kept in fields between calls. CommitCurrentDirection then uses the direction the
 * user chose, runs the stretch inside a unit of work and clears that state. So Begin must succeed
 * before Commit, and a cancel raised by the selector clears the state and re-raises
 * DirectionSelectionCanceled.
 */
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Guideline;
using ObteRo.Application.Notification;
using ObteRo.Application.UnitOfWork;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StretchRouting;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Application.Routing;

/// <summary>
/// ユーザー選択されたバスダクト範囲からビューポートドラッグ式の一体ストレッチ選択を開始する ApplicationService です。
/// 本クラスでは既存の主要素制約を満たす方向候補だけを Preview に渡します。
/// </summary>
public class ObjectDragStretchRouteApplicationService : StretchRouteApplicationServiceBase
{
    /// <summary>
    /// Supplies the components the user picked at the start; BeginDragSelection uses only the
    /// busducts among them.
    /// </summary>
    private readonly IObjectDragStretchInitialSelectionSelector _initialSelectionSelector;
    /// <summary>
    /// Runs the interactive direction session; its HasDirection and CurrentDirection are read at
    /// commit, and its SessionCanceled event is handled by this class.
    /// </summary>
    private readonly IObjectDragStretchDirectionSelector _directionSelector;
    private readonly IStretchPreviewSourceSetter _previewSourceSetter;
    private readonly IDuctRepository _ductRepository;
    private readonly IConnectorRepository _connectorRepository;
    /// <summary>
    /// Ducts prepared by a successful Begin call, in route order for multiple ducts; null when no
    /// session is prepared.
    /// </summary>
    private IReadOnlyList<RoutingBusductEntity>? _preparedDucts;
    /// <summary>
    /// First selected duct, whose model, wiring system, material and ratings are pushed to the
    /// coordination service at Begin and again at commit.
    /// </summary>
    private IRoutingComponent? _firstComponent;
    /// <summary>
    /// Remembered from BeginDragSelection so CommitCurrentDirection can set the same value on the
    /// coordination service again.
    /// </summary>
    private bool _isRouteAllocationEnabled = true;

    /// <summary>
    /// 方向入力セッションの途中キャンセルを通知します。
    /// </summary>
    public event Action? DirectionSelectionCanceled;

    /// <summary>
    /// Always true for this drag-based flow, which turns on the base class's drag stretch threshold
    /// rounding.
    /// </summary>
    protected override bool ShouldApplyDragStretchThresholdRounding => true;

    public ObjectDragStretchRouteApplicationService(
        IUnitOfWork unitOfWork,
        GuidelineApplicationService guidelineService,
        IRoutingComponentRepository routingComponentRepository,
        IObjectDragStretchInitialSelectionSelector initialSelectionSelector,
        RoutingCoordinationApplicationService routingCoordinationService,
        BusductApplicationService busductApplicationService,
        ConnectorComponentApplicationService connectorComponentApplicationService,
        IObjectDragStretchDirectionSelector directionSelector,
        IStretchPreviewSourceSetter previewSourceSetter,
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
        ArgumentNullException.ThrowIfNull(directionSelector);
        ArgumentNullException.ThrowIfNull(previewSourceSetter);
        ArgumentNullException.ThrowIfNull(initialSelectionSelector);

        _initialSelectionSelector = initialSelectionSelector;
        _directionSelector = directionSelector;
        _previewSourceSetter = previewSourceSetter;
        _ductRepository = ductRepository;
        _connectorRepository = connectorRepository;
        // Cancels coming from the selector clear the prepared session and are forwarded to
        // subscribers of DirectionSelectionCanceled.
        _directionSelector.SessionCanceled += HandleDirectionSelectionCanceled;
    }

    /// <summary>
    /// 初期選択と準備確定の後、ビューポートドラッグ方向選択を開始します。
    /// Preview は Revit 変更コミットのスコープ外で表示し、戻り値は準備成功のみを表します。
    /// </summary>
    public bool BeginDragSelection(bool isRouteAllocationEnabled)
    {
        try
        {
            _isRouteAllocationEnabled = isRouteAllocationEnabled;
            // The coordination service is reset before the allocation flag is set on it, so the
            // flag set next is not cleared by the reset.
            RoutingCoordinationService.Reset();
            RoutingCoordinationService.IsRouteAllocationEnabled = isRouteAllocationEnabled;
            _previewSourceSetter.SetRouteAllocationEnabled(isRouteAllocationEnabled);
            // Guidelines left from an earlier operation are removed before a new selection is
            // made.
            ClearGuidelinesWithTransaction();

            var initialSelectedComponents = _initialSelectionSelector.SelectComponents();
            // An empty selection returns false with no message; a selection holding no busducts
            // gets a notice below.
            if (initialSelectedComponents.Count == 0)
            {
                return false;
            }

            // Both conditions must hold, so an item is kept only if its type is Busduct and it is
            // a RoutingBusductEntity; other selected items are ignored.
            var selectedDucts = new List<RoutingBusductEntity>();
            selectedDucts.AddRange(initialSelectedComponents
                .Where(component => component.Type == ComponentType.Busduct)
                .OfType<RoutingBusductEntity>());

            if (selectedDucts.Count == 0)
            {
                NotificationService.Show("注意", "バスダクトを選択してください。");
                return false;
            }

            // The first duct in selection order, even when the multiple-duct path later reorders
            // the ducts along the route.
            var firstComponent = selectedDucts[0];

            if (selectedDucts.Count == 1)
            {
                // With a single duct, that duct is also the first component.
                return BeginSingleDuctDragSelection(selectedDucts[0], firstComponent);
            }

            return BeginMultipleDuctsDragSelection(selectedDucts, firstComponent);
        }
        catch (OperationCanceledException)
        {
            // A cancel rolls back pending work, clears guidelines and the prepared session, and
            // returns false. The catch below does the same cleanup and then rethrows.
            UnitOfWork.Rollback();
            ClearGuidelinesWithTransaction();
            ClearPreparedSession();
            return false;
        }
        catch
        {
            UnitOfWork.Rollback();
            ClearGuidelinesWithTransaction();
            ClearPreparedSession();
            throw;
        }
    }

    /// <summary>
    /// Returns an empty array rather than null when no session is prepared.
    /// </summary>
    public IReadOnlyList<RoutingBusductEntity> PreparedDucts => _preparedDucts ?? Array.Empty<RoutingBusductEntity>();

    public bool CanCommitCurrentDirection => _directionSelector.HasDirection;

    /// <summary>
    /// 現在の方向入力を確定し、準備済みのバスダクトストレッチを適用します。
    /// </summary>
    public bool CommitCurrentDirection()
    {
        // Commit is refused until the selector holds a direction; the private overload below also
        // rejects a zero vector.
        if (!_directionSelector.HasDirection)
        {
            NotificationService.Show("注意", "ストレッチ方向が指定されていません。");
            return false;
        }

        return CommitCurrentDirection(_directionSelector.CurrentDirection);
    }

    public void CancelCurrentSession()
    {
        // This call does not clear the prepared state itself; that happens in
        // HandleDirectionSelectionCanceled when the selector raises SessionCanceled.
        _directionSelector.Cancel();
    }

    private bool CommitCurrentDirection(DirectionValueObject direction)
    {
        ArgumentNullException.ThrowIfNull(direction);

        // Guards against a commit without a successful BeginDragSelection, or after a cancel or an
        // earlier commit has cleared the session.
        if (_preparedDucts == null || _preparedDucts.Count == 0 || _firstComponent == null)
        {
            NotificationService.Show("エラー", "ストレッチ対象が準備されていません。");
            return false;
        }

        if (direction.IsZero())
        {
            NotificationService.Show("注意", "ストレッチ方向が指定されていません。");
            return false;
        }

        try
        {
            // The interactive session is ended before any model change is made.
            _directionSelector.CompleteSession();

            RoutingCoordinationService.IsRouteAllocationEnabled = _isRouteAllocationEnabled;
            // The structural parameters run in their own unit of work, before the main stretch
            // unit below.
            ApplyStructuralParameters(_firstComponent);
            // Guidelines are cleared inside the same unit as the stretch. The count chooses
            // between the single-duct and multiple-duct continuation of the base class.
            var completed = UnitOfWork.Execute("ObjectDragStretchRoute", () =>
            {
                GuidelineService.ClearAll();

                return _preparedDucts.Count == 1
                    ? ContinueFullStretchWithDirection(_preparedDucts[0], direction)
                    : ContinueMultipleDuctsStretchWithDirection(_preparedDucts, direction);
            });

            // The session can be used once: it is cleared whether the stretch completes or not,
            // and also on an exception.
            if (!completed)
            {
                ClearPreparedSession();
                return false;
            }

            ClearPreparedSession();
            return true;
        }
        catch
        {
            ClearPreparedSession();
            throw;
        }
    }

    /// <summary>
    /// The allowed axes come from the upstream and downstream components. The one duct is passed as
    /// both ends of the range, and null is returned if the preview parameters cannot be built.
    /// </summary>
    protected override DirectionValueObject? SelectDirectionForSingleDuct(
        RoutingBusductEntity ductEntity,
        PositionValueObject guidelineBasePoint,
        ConnectorComponentEntityBase upstreamComponent,
        ConnectorComponentEntityBase downstreamComponent)
    {
        var (xAxisAllowed, yAxisAllowed) = AxisCalculationService.CalculateAllowedAxes(upstreamComponent, downstreamComponent);
        var allowedDirections = CollectAllowedDirections(ductEntity, xAxisAllowed, yAxisAllowed);

        return TrySelectDirection(guidelineBasePoint, [ductEntity], ductEntity, ductEntity, allowedDirections);
    }

    protected override DirectionValueObject? SelectDirectionForMultipleDucts(
        IReadOnlyList<RoutingBusductEntity> ducts,
        IReadOnlyList<IReadOnlyList<RoutingBusductEntity>> groupedDucts,
        ConnectorComponentEntityBase upstreamComponent,
        ConnectorComponentEntityBase downstreamComponent)
    {
        // An empty list returns null before ducts[0] is read.
        if (ducts.Count == 0) return null;
        var (xAxisAllowed, yAxisAllowed) = AxisCalculationService.CalculateAllowedAxes(upstreamComponent, downstreamComponent);
        var allowedDirections = CollectAllowedDirectionsForGroups(groupedDucts, xAxisAllowed, yAxisAllowed);

        // Uses the first and last ducts as the range ends, so the list is expected in route order;
        // the base point is the midpoint of all ducts.
        return TrySelectDirection(CalculateDuctsMidPoint(ducts), ducts, ducts[0], ducts[ducts.Count - 1], allowedDirections);
    }

    /// <summary>
    /// Builds the inputs the direction selector needs for its preview. Every out value is first set
    /// to empty or null, so callers get defined values even when it returns false. On false, a
    /// notice has already been shown.
    /// </summary>
    private bool TryBuildSelectionParameters(
        IReadOnlyList<RoutingBusductEntity> selectedDucts,
        IDuctEntity upstreamDuct,
        IDuctEntity downstreamDuct,
        IReadOnlyList<DirectionValueObject> allowedDirections,
        out ConnectorEntity? previewSourceConnector,
        out IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
        out IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents,
        out IReadOnlyList<ElementIdValueObject> previewSourceElementIds,
        out IReadOnlyList<ConnectorComponentEntityBase> betweenComponents)
    {
        ArgumentNullException.ThrowIfNull(selectedDucts);

        previewSourceConnector = null;
        upstreamComponents = Array.Empty<ConnectorComponentEntityBase>();
        downstreamComponents = Array.Empty<ConnectorComponentEntityBase>();
        previewSourceElementIds = Array.Empty<ElementIdValueObject>();
        betweenComponents = Array.Empty<ConnectorComponentEntityBase>();

        if (allowedDirections.Count == 0)
        {
            NotificationService.Show("エラー", "ストレッチ可能な方向がありません。");
            return false;
        }

        upstreamComponents = GetEffectiveConnectorComponentsForStretch(upstreamDuct, isUpstream: true);
        downstreamComponents = GetEffectiveConnectorComponentsForStretch(downstreamDuct, isUpstream: false);
        // Each side needs at least two effective components, because the preview source below
        // reads upstreamComponents[^1] and the connected-duct pass skips each list's last entry.
        if (upstreamComponents.Count < 2 || downstreamComponents.Count < 2)
        {
            NotificationService.Show("エラー", "ストレッチプレビューに必要な接続部材を取得できません。");
            return false;
        }

        // Components between the end ducts exist only for a range of two or more ducts; a single
        // duct has none.
        betweenComponents = selectedDucts.Count < 2
            ? Array.Empty<ConnectorComponentEntityBase>()
            : StretchComponentRepository.GetComponentsBetween(upstreamDuct, downstreamDuct);
        previewSourceElementIds = BuildPreviewSourceElementIds(selectedDucts, betweenComponents, upstreamComponents, downstreamComponents);

        // 初期状態では sourceConnector が null なので、路線下流端の接続部材を仮ソースにする。
        previewSourceConnector = upstreamComponents[^1].SecondaryConnector;
        return true;
    }

    /// <summary>
    /// Shared by both base-class overrides. It returns null when parameters fail; otherwise it
    /// returns whatever the selector's SelectDirection returns.
    /// </summary>
    private DirectionValueObject? TrySelectDirection(
        PositionValueObject basePoint,
        IReadOnlyList<RoutingBusductEntity> selectedDucts,
        IDuctEntity upstreamDuct,
        IDuctEntity downstreamDuct,
        IReadOnlyList<DirectionValueObject> allowedDirections)
    {
        if (!TryBuildSelectionParameters(
                selectedDucts,
                upstreamDuct,
                downstreamDuct,
                allowedDirections,
                out var previewSourceConnector,
                out var upstreamComponents,
                out var downstreamComponents,
                out var previewSourceElementIds,
                out var betweenComponents))
        {
            return null;
        }

        return _directionSelector.SelectDirection(
            basePoint,
            previewSourceConnector!,
            upstreamComponents,
            downstreamComponents,
            previewSourceElementIds,
            selectedDucts,
            betweenComponents,
            allowedDirections);
    }

    private bool BeginSingleDuctDragSelection(
        RoutingBusductEntity ductEntity,
        IRoutingComponent firstComponent)
    {
        // true asks for the component on the upstream side and false for the downstream side.
        var upstreamComponent = StretchComponentRepository.GetFirstConnectedComponent(ductEntity, true);
        var downstreamComponent = StretchComponentRepository.GetFirstConnectedComponent(ductEntity, false);

        if (upstreamComponent == null || downstreamComponent == null)
        {
            NotificationService.Show("注意", "上流または下流に接続部材がありません。別のバスダクトを選択してください。");
            return false;
        }

        // A non-null result is a user-facing message that blocks the stretch.
        var errorMessage = ValidateConnectorComponentsForStretchRange(ductEntity, ductEntity, true);
        if (errorMessage != null)
        {
            NotificationService.Show("注意", errorMessage);
            return false;
        }

        var (xAxisAllowed, yAxisAllowed) = AxisCalculationService.CalculateAllowedAxes(upstreamComponent, downstreamComponent);
        var allowedDirections = CollectAllowedDirections(ductEntity, xAxisAllowed, yAxisAllowed);
        if (!TryBuildSelectionParameters(
                [ductEntity],
                ductEntity,
                ductEntity,
                allowedDirections,
                out var previewSourceConnector,
                out var upstreamComponents,
                out var downstreamComponents,
                out var previewSourceElementIds,
                out var betweenComponents))
        {
            return false;
        }

        // Structural parameters are applied and the prepared state is stored before Start, so a
        // later commit finds the ducts and first component.
        ApplyStructuralParameters(firstComponent);
        _preparedDucts = [ductEntity];
        _firstComponent = firstComponent;
        _directionSelector.Start(
            CalculateDuctMidPoint(ductEntity),
            previewSourceConnector!,
            upstreamComponents,
            downstreamComponents,
            previewSourceElementIds,
            [ductEntity],
            betweenComponents,
            allowedDirections);
        return true;
    }

    /// <summary>
    /// Same sequence as the single-duct path, with two extra checks: the ducts must form a
    /// continuous route, and it may not bend three times or more.
    /// </summary>
    private bool BeginMultipleDuctsDragSelection(
        IReadOnlyList<RoutingBusductEntity> ducts,
        IRoutingComponent firstComponent)
    {
        // バスダクトの並び順を判定して、順序正しくした配線経路を作成
        var orderedDucts = StretchComponentRepository.GetOrderedDuctsIfContinuous(ducts);
        // Null means the selected ducts do not form one continuous run.
        if (orderedDucts == null)
        {
            NotificationService.Show("注意", "連続したバスダクトを選択してください");
            return false;
        }

        var upstreamComponent = StretchComponentRepository.GetFirstConnectedComponent(orderedDucts[0], true);
        var downstreamComponent = StretchComponentRepository.GetFirstConnectedComponent(orderedDucts[^1], false);

        if (upstreamComponent == null || downstreamComponent == null)
        {
            NotificationService.Show("注意", "上流または下流に接続部材がありません。別のバスダクトを選択してください。");
            return false;
        }

        var stretchErrorMessage = ValidateConnectorComponentsForStretchRange(
            orderedDucts[0],
            orderedDucts[^1],
            true);
        if (stretchErrorMessage != null)
        {
            NotificationService.Show("注意", stretchErrorMessage);
            return false;
        }

        var groupedDucts = StretchComponentRepository.GroupDuctsByDirection(orderedDucts);
        // Bends are the number of direction groups minus one. For example, 4 groups mean 3 bends
        // and are rejected, while 3 groups (2 bends) pass.
        if (groupedDucts.Count - 1 >= 3)
        {
            NotificationService.Show("注意", "3曲げ以上の系統はストレッチできません。");
            return false;
        }

        var (xAxisAllowed, yAxisAllowed) = AxisCalculationService.CalculateAllowedAxes(upstreamComponent, downstreamComponent);
        var allowedDirections = CollectAllowedDirectionsForGroups(groupedDucts, xAxisAllowed, yAxisAllowed);
        var basePoint = CalculateDuctsMidPoint(orderedDucts);
        if (!TryBuildSelectionParameters(
                orderedDucts,
                orderedDucts[0],
                orderedDucts[^1],
                allowedDirections,
                out var previewSourceConnector,
                out var upstreamComponents,
                out var downstreamComponents,
                out var previewSourceElementIds,
                out var betweenComponents))
        {
            return false;
        }

        ApplyStructuralParameters(firstComponent);
        _preparedDucts = orderedDucts;
        _firstComponent = firstComponent;
        _directionSelector.Start(
            basePoint,
            previewSourceConnector!,
            upstreamComponents,
            downstreamComponents,
            previewSourceElementIds,
            orderedDucts,
            betweenComponents,
            allowedDirections);
        return true;
    }

    /// <summary>
    /// Collects the element ids the preview works from. First come the ducts, then the between,
    /// upstream and downstream components, and then the ducts joined to those components. Ids are
    /// removed as duplicates by Value, so the first place an id appears fixes its position.
    /// </summary>
    private IReadOnlyList<ElementIdValueObject> BuildPreviewSourceElementIds(
        IReadOnlyList<RoutingBusductEntity> ducts,
        IReadOnlyList<ConnectorComponentEntityBase> betweenComponents,
        IReadOnlyList<ConnectorComponentEntityBase> upstreamComponents,
        IReadOnlyList<ConnectorComponentEntityBase> downstreamComponents)
    {
        var elementIds = new List<ElementIdValueObject>();

        foreach (var duct in ducts)
        {
            AddUniqueElementId(elementIds, duct.Id);
        }

        foreach (var component in betweenComponents)
        {
            AddUniqueElementId(elementIds, component.Id);
        }

        foreach (var component in upstreamComponents)
        {
            AddUniqueElementId(elementIds, component.Id);
        }

        foreach (var component in downstreamComponents)
        {
            AddUniqueElementId(elementIds, component.Id);
        }

        // Upstream components are followed through their primary connector, downstream and between
        // components through their secondary connector. Only for the between list is the last
        // component included.
        AddConnectedDuctElementIds(elementIds, upstreamComponents, usePrimaryConnector: true);
        AddConnectedDuctElementIds(elementIds, downstreamComponents, usePrimaryConnector: false);
        AddConnectedDuctElementIds(elementIds, betweenComponents, usePrimaryConnector: false, includeLastComponent: true);

        return elementIds;
    }

    private void AddConnectedDuctElementIds(
        List<ElementIdValueObject> elementIds,
        IReadOnlyList<ConnectorComponentEntityBase> components,
        bool usePrimaryConnector,
        bool includeLastComponent = false)
    {
        ArgumentNullException.ThrowIfNull(elementIds);
        ArgumentNullException.ThrowIfNull(components);

        // Without includeLastComponent the last entry is skipped. For example, 3 components visit
        // indexes 0 and 1, and an empty list gives 0 through Math.Max.
        var componentCount = includeLastComponent ? components.Count : Math.Max(0, components.Count - 1);
        for (var index = 0; index < componentCount; index++)
        {
            var component = components[index];
            // The cast expects every component here to also implement IRoutingComponent.
            if (!ShouldIncludeConnectedDuct((IRoutingComponent)component))
            {
                continue;
            }

            var deviceConnector = usePrimaryConnector ? component.PrimaryConnector : component.SecondaryConnector;
            var connectedConnector = _connectorRepository.GetConnectedConnector(deviceConnector);
            // A connector with no partner, or a partner that belongs to no duct, adds nothing.
            if (connectedConnector == null)
            {
                continue;
            }

            var duct = _ductRepository.FindByConnector(connectedConnector);
            if (duct != null)
            {
                AddUniqueElementId(elementIds, duct.Id);
            }
        }
    }

    /// <summary>
    /// Only components of a known shape that is neither Busduct nor Terminal have their
    /// neighbouring duct added to the preview.
    /// </summary>
    private static bool ShouldIncludeConnectedDuct(IRoutingComponent component)
    {
        ArgumentNullException.ThrowIfNull(component);

        var shape = component.Shape;
        return shape != ComponentShape.Unknown
            && shape != ComponentShape.Busduct
            && shape != ComponentShape.Terminal;
    }

    private void AddUniqueElementId(List<ElementIdValueObject> elementIds, ElementIdValueObject elementId)
    {
        // Compares by Value, so two different ElementIdValueObject instances with the same value
        // count as one. Each check scans the whole list.
        if (elementIds.Any(id => id.Value == elementId.Value))
        {
            return;
        }

        elementIds.Add(elementId);
    }

    private void ClearPreparedSession()
    {
        _preparedDucts = null;
        _firstComponent = null;
    }

    /// <summary>
    /// Runs in its own "InitializeObjectDragStretch" unit of work. Begin and commit both call it,
    /// so the coordination service gets the first component's parameters each time.
    /// </summary>
    private void ApplyStructuralParameters(IRoutingComponent component)
    {
        ArgumentNullException.ThrowIfNull(component);

        UnitOfWork.Execute("InitializeObjectDragStretch", () =>
        {
            RoutingCoordinationService.SetStructuralParameters(
                component.Model,
                component.WiringSystem,
                component.Material,
                component.RatedCurrent,
                component.RatedVoltage);
        });
    }

    /// <summary>
    /// Runs when the selector raises SessionCanceled; the prepared ducts are dropped before outside
    /// subscribers are told.
    /// </summary>
    private void HandleDirectionSelectionCanceled()
    {
        ClearPreparedSession();
        DirectionSelectionCanceled?.Invoke();
    }

    /// <summary>
    /// Uses the duct's local X when X is allowed. When Y is allowed it adds the local Y and world
    /// Z. A candidate parallel to one already listed is dropped, so a local Y parallel to world Z
    /// yields a single entry.
    /// </summary>
    private IReadOnlyList<DirectionValueObject> CollectAllowedDirections(RoutingBusductEntity duct, bool allowXAxis, bool allowYAxis)
    {
        var directions = new List<DirectionValueObject>();
        var (xDirection, yDirection, _) = GetDuctLocalCoordinateSystem(duct);

        if (allowXAxis)
        {
            AddIfNotParallel(directions, xDirection);
        }

        if (allowYAxis)
        {
            AddIfNotParallel(directions, yDirection);
        }

        AddWorldVerticalIfAllowed(directions, allowYAxis);

        return directions;
    }

    /// <summary>
    /// Reads the local axes of each group's first duct and skips empty groups. Parallel axes across
    /// groups are merged, so if one group's local Y is parallel to another group's local X, only
    /// the first one found is kept.
    /// </summary>
    private IReadOnlyList<DirectionValueObject> CollectAllowedDirectionsForGroups(
        IReadOnlyList<IReadOnlyList<RoutingBusductEntity>> groupedDucts,
        bool allowXAxis,
        bool allowYAxis)
    {
        var directions = new List<DirectionValueObject>();
        foreach (var group in groupedDucts)
        {
            if (group.Count == 0)
            {
                continue;
            }

            var (xDirection, yDirection, _) = GetDuctLocalCoordinateSystem(group[0]);
            if (allowXAxis)
            {
                AddIfNotParallel(directions, xDirection);
            }

            if (allowYAxis)
            {
                AddIfNotParallel(directions, yDirection);
            }
        }

        AddWorldVerticalIfAllowed(directions, allowYAxis);

        return directions;
    }

    private void AddWorldVerticalIfAllowed(List<DirectionValueObject> directions, bool allowYAxis)
    {
        // World vertical (0, 0, 1) is offered only together with the Y axis.
        if (!allowYAxis)
        {
            return;
        }

        AddIfNotParallel(directions, new DirectionValueObject(0, 0, 1));
    }

    /// <summary>
    /// The first direction added wins; a later candidate parallel to any listed direction is not
    /// added.
    /// </summary>
    private void AddIfNotParallel(List<DirectionValueObject> directions, DirectionValueObject candidate)
    {
        foreach (var direction in directions)
        {
            if (direction.IsParallelTo(candidate))
            {
                return;
            }
        }

        directions.Add(candidate);
    }
}
