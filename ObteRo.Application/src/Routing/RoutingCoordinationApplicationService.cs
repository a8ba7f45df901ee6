/*
 * Builds a busduct route one click at a time. It keeps two parallel lists: the route components in
 * order, and the connection points the route passes through. The work of creating joiners,
 * busducts and units is handed to the injected application services. SetStructuralParameters,
 * called directly or through RegisterSelectedComponent, must run before any first-route or preview
 * method, or those methods throw. A route starts with one of the three CreateFirstRoute methods
 * and continues with CreateNextRoute. Each of these four snapshots the list counts and the
 * created-item counts on entry, and rolls them back if an exception escapes. ConnectComponents and
 * the ConnectToEndComponent overloads then link the connectors through the connector repository.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Unit;
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Unit;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Application.Routing;

/// <summary>
/// ルーティング調整アプリケーションサービスの実装
/// </summary>
public class RoutingCoordinationApplicationService
{
    private readonly ConnectorComponentApplicationService _connectorComponentApplicationService;
    private readonly BusductApplicationService _busductApplicationService;
    private readonly IConnectorRepository _connectorRepository;
    /// <summary>
    /// The routing component repository is used only by SetOutdoorParameters, and the connector
    /// repository only by the connect methods.
    /// </summary>
    private readonly IRoutingComponentRepository _routingComponentRepository;
    private readonly UnitConversionApplicationService _unitConversionService;
    private readonly ShvElbowRouteApplicationService _shvElbowRouteService;
    private readonly ShvHdStartUnitConversionApplicationService _shvHdStartUnitConversionService;
    /// <summary>
    /// Holds the sizes of the two local lists and of the two services' created-item lists, plus the
    /// recorded initial busduct id. Rollback can then truncate each list back to these counts
    /// instead of copying its contents.
    /// </summary>
    private readonly record struct RouteCreationStateSnapshot(
        int RouteComponentCount,
        int ConnectionPointCount,
        int CreatedConnectorComponentCount,
        int CreatedBusductCount,
        ElementIdValueObject? ConnectorStartInitialBusductId);

    /// <summary>
    /// Set by SetStructuralParameters and cleared by Reset. EnsureStructuralParametersConfigured
    /// checks it to stop the first-route and preview methods from running with an unset model.
    /// </summary>
    private bool _isStructuralParametersConfigured;
    /// <summary>
    /// Decides which branch the route methods take. The SHV value switches off caller-supplied
    /// directions and on elbow routes and HD start conversion.
    /// </summary>
    private ComponentModel _currentModel;
    /// <summary>
    /// One foot is 304.8 mm, so this is about 0.00328 ft. It is the distance below which two points
    /// count as the same place in the trailing-segment and joiner-merge checks.
    /// </summary>
    private const double OneMillimeterToleranceFt = 1.0 / 304.8;
    
    // 新機能用のフィールド
    private readonly List<PositionValueObject> _connectionPoints = new();
    /// <summary>
    /// Ordered from the start component (index 0, exposed as SelectedComponent) to the most recent
    /// one (exposed as CurrentComponent). Route methods append to it, and unit conversion and
    /// joiner merging remove entries from its tail.
    /// </summary>
    private readonly List<IRoutingComponent> _routeComponents = new();
    /// <summary>
    /// Set only at the end of CreateFirstRouteFromConnectorComponentStartWithJoiner.
    /// CreateNextRoute compares the previous busduct against it to suppress unit conversion on that
    /// first busduct.
    /// </summary>
    private ElementIdValueObject? _connectorStartInitialBusductId;
    private RatedVoltageValueObject _currentRatedVoltage = RatedVoltageValueObject.Default600V;
    
    /// <summary>
    /// ルート生成の最大化機能の有効/無効を設定
    /// デフォルトは有効（true）
    /// </summary>
    public bool IsRouteAllocationEnabled { get; set; } = true;

    /// <summary>
    /// コンストラクタ（依存性注入）
    /// </summary>
    public RoutingCoordinationApplicationService(
        ConnectorComponentApplicationService connectorService,
        BusductApplicationService busductService,
        IConnectorRepository connectorRepository,
        IRoutingComponentRepository routingComponentRepository,
        UnitConversionApplicationService unitConversionService,
        ShvHdStartUnitConversionApplicationService shvHdStartUnitConversionService,
        ShvElbowRouteApplicationService shvElbowRouteService)
    {
        // Each dependency is required. A null one fails here rather than at its first use deep
        // inside a route method.
        ArgumentNullException.ThrowIfNull(connectorService);
        ArgumentNullException.ThrowIfNull(busductService);
        ArgumentNullException.ThrowIfNull(connectorRepository);
        ArgumentNullException.ThrowIfNull(routingComponentRepository);
        ArgumentNullException.ThrowIfNull(unitConversionService);
        ArgumentNullException.ThrowIfNull(shvHdStartUnitConversionService);
        ArgumentNullException.ThrowIfNull(shvElbowRouteService);

        _connectorComponentApplicationService = connectorService;
        _busductApplicationService = busductService;
        _connectorRepository = connectorRepository;
        _routingComponentRepository = routingComponentRepository;
        _unitConversionService = unitConversionService;
        _shvHdStartUnitConversionService = shvHdStartUnitConversionService;
        _shvElbowRouteService = shvElbowRouteService;
    }

    /// <summary>
    /// 配線の始点と終点を保持するリストにアクセス
    /// </summary>
    public IReadOnlyList<PositionValueObject> ConnectionPoints => _connectionPoints.AsReadOnly();
    
    /// <summary>
    /// 作成したコネクタ部品にアクセス
    /// </summary>
    public IReadOnlyList<ConnectorComponentEntityBase> CreatedConnectorComponents => _connectorComponentApplicationService.CreatedConnectorComponents;
    
    /// <summary>
    /// 作成したルート数を取得
    /// </summary>
    public int CreatedRouteCount => _busductApplicationService.CreatedBusducts.Count;
    
    /// <summary>
    /// 最後に作成したバスダクトにアクセス
    /// </summary>
    public RoutingBusductEntity? LatestBusduct => _busductApplicationService.LatestBusduct;
    
    /// <summary>
    /// 作成したバスダクトにアクセス
    /// </summary>
    public IReadOnlyList<RoutingBusductEntity> CreatedBusducts => _busductApplicationService.CreatedBusducts;

    /// <summary>
    /// 最初に登録されたコンポーネント
    /// </summary>
    public IRoutingComponent? SelectedComponent => _routeComponents.Count > 0 ? _routeComponents[0] : null;
    
    /// <summary>
    /// 最初のコンポーネントがダクトのスタートコネクタかどうか
    /// </summary>
    public bool IsDuctStart => SelectedComponent?.Type == ComponentType.Duct;
    
    /// <summary>
    /// 始点側のコネクタ（常に最後に登録されたコンポーネントから取得）
    /// </summary>
    public ConnectorEntity? CurrentSourceConnector => _routeComponents.Count > 0
        ? _routeComponents[^1].SelectedConnector
        : null;

    /// <summary>
    /// 現在のコンポーネント（最後にコンポーネントリストに登録された基底型のもの）
    /// </summary>
    public IRoutingComponent? CurrentComponent => _routeComponents.Count > 0 ? _routeComponents[^1] : null;
    
    /// <summary>
    /// 登録されたコンポーネント一覧
    /// </summary>
    public IReadOnlyList<IRoutingComponent> RouteComponents => _routeComponents.AsReadOnly();

    /// <summary>
    /// 現在値域から最大バスダクト長を解決するルール
    /// UI層で型式ごとのルールを注入する
    /// </summary>
    public Func<ComponentModel, BusductHdLengthRuleValueObject>? BusductHdLengthRuleResolver { get; set; }

    /// <summary>
    /// 構造パラメータを設定して初期化
    /// </summary>
    /// <param name="model">CB型式</param>
    /// <param name="wiringSystem">配線方式</param>
    /// <param name="material">材質</param>
    /// <param name="ratedCurrent">定格電流</param>
    /// <param name="ratedVoltage">定格電圧</param>
    public void SetStructuralParameters(ComponentModel model, WiringSystemValueObject wiringSystem, MaterialValueObject material, RatedCurrentValueObject ratedCurrent, RatedVoltageValueObject ratedVoltage)
    {
        // The model and voltage are kept locally because the route methods branch on the model and
        // Reset restores the voltage default.
        _currentModel = model;
        _currentRatedVoltage = ratedVoltage;
        _isStructuralParametersConfigured = true;

        // The same parameters are forwarded to both creation services, so joiners and busducts
        // made afterwards match the registered component.
        _connectorComponentApplicationService.SetStructuralParameters(model, wiringSystem, material, ratedCurrent, _currentRatedVoltage);
        _busductApplicationService.SetStructuralParameters(model, wiringSystem, material, ratedCurrent, _currentRatedVoltage);
        _unitConversionService.SetModel(model);
    }

    /// <summary>
    /// 選択されたコンポーネントをルートコンポーネントリストに登録
    /// </summary>
    /// <param name="component">選択されたコンポーネント</param>
    public void RegisterSelectedComponent(IRoutingComponent component)
    {
        ArgumentNullException.ThrowIfNull(component);

        // The component is appended before the parameters are applied. A later registration
        // therefore makes the newest component both the current source and the source of the
        // structural parameters.
        _routeComponents.Add(component);

        // 構造パラメータも更新
        var connector = component.SelectedConnector;
        // Registering a component reconfigures the whole coordinator from it, so a caller does not
        // need a separate SetStructuralParameters call. The connector origin added next keeps one
        // connection point per registered component, and the first-route methods read it back as
        // _connectionPoints[^2].
        SetStructuralParameters(component.Model, component.WiringSystem, component.Material, component.RatedCurrent, component.RatedVoltage);

        // 配線の始点もリストに追加
        _connectionPoints.Add(connector.Origin);
    }
    
    /// <summary>
    /// ダクトスタートから最初のルートを作成
    /// </summary>
    /// <param name="startConnector">ダクトコンポーネントの選択されたコネクタ</param>
    /// <param name="startDuct">ダクトのInstance作成時に記録したバスダクト（真値照合用）</param>
    /// <param name="endPoint">クリックされたポイント</param>
    public bool CreateFirstRouteFromDuctStart(ConnectorEntity startConnector, IDuctEntity startDuct, PositionValueObject endPoint, DirectionValueObject? knownDirection = null)
    {
        // The parameter check comes before the null checks, so an unconfigured coordinator throws
        // InvalidOperationException even when the arguments are null.
        EnsureStructuralParametersConfigured();
        ArgumentNullException.ThrowIfNull(startConnector);
        ArgumentNullException.ThrowIfNull(startDuct);
        ArgumentNullException.ThrowIfNull(endPoint);

        // The snapshot is taken before anything is appended. The catch block can then undo the
        // endpoint, any components, and any joiners or busducts the services recorded during this
        // call.
        var creationState = CaptureRouteCreationState();
        try
        {
            // 配線ルートを決定するためのリストに始点と終点の座標を追加
            _connectionPoints.Add(endPoint);
            
            // 座標を取得
            var sourcePosition = _connectionPoints[^2];

            // The start duct's length is read before any trimming, so the elbow and HD conversion
            // services receive the length it had when this click arrived. A start duct that is not
            // a RoutingBusductEntity gives null.
            var lastLength = (startDuct as RoutingBusductEntity)?.GetLengthMm();

            // Elbow routes take over the whole click. The elbow service appends the components
            // itself, and the callback lets it trim the start duct to the primary connector of the
            // joint it creates.
            if (SHVUnitConversionDomainService.IsElbowRouteApplicable(startConnector, endPoint, _currentModel))
            {
                _shvElbowRouteService.CreateElbowRoute(
                    _routeComponents,
                    _currentModel,
                    startConnector,
                    sourcePosition,
                    endPoint,
                    upstreamJoint => _busductApplicationService.AdjustLength(startDuct, upstreamJoint.PrimaryConnector.Origin), 
                    lastLength,
                    startDuct as RoutingBusductEntity,
                    allowUnitConversion: true,
                    IsRouteAllocationEnabled,
                    IsRouteAllocationEnabled ? ResolveCurrentBusductHdLengthRule() : null);

                // The clicked point in the last connection point is replaced by where the route
                // actually ended. That is the busduct service's latest secondary connector when
                // the route ends in a busduct, and otherwise the last component's selected
                // connector. An empty list would throw here and be rolled back by the catch.
                var routeComponent = _routeComponents[^1];
                _connectionPoints[^1] = routeComponent is RoutingBusductEntity
                    ? (_busductApplicationService.LatestSecondaryConnector?.Origin ?? routeComponent.SelectedConnector.Origin)
                    : routeComponent.SelectedConnector.Origin;
                return true;
            }

            // For SHV a caller-supplied direction is always ignored, and the joiner type is
            // computed from geometry alone. The same rule is applied in every route method.
            var effectiveKnownDirection = _currentModel == ComponentModel.SHV ? null : knownDirection;
            // The joiner type comes from the start connector's position relative to the click, and
            // the joiner spans from the source position toward the endpoint.
            var joinerType = JoinerTypeDeterminationService.DetermineJoinerType(startConnector, endPoint, _currentModel, effectiveKnownDirection);
            var leftLift = _connectorComponentApplicationService.CreateJoinerWithType(
                startConnector, sourcePosition, endPoint, joinerType,
                JoinerTypeDeterminationService.RequiresPreserveRoll(joinerType, _currentModel),
                effectiveKnownDirection);

            // バスダクト<IDuctEntity>の分割を計算
            var busductRule = IsRouteAllocationEnabled ? ResolveCurrentBusductHdLengthRule() : null;
            // The segments are computed here only to reject a click that is too short. The check
            // runs before the start duct is trimmed, so a failing click throws before AdjustLength
            // touches the duct. PlaceBusductSegments later recalculates from the connector it is
            // actually given.
            var busductSegments = BusductSegmentationDomainService.CalculateSegments(
                leftLift.SecondaryConnector.Origin,
                endPoint,
                busductRule?.MaxLengthFt,
                IsRouteAllocationEnabled,
                busductRule);
            // Throwing instead of returning false sends the failure through the catch block, which
            // removes the appended endpoint.
            if (busductSegments.Count == 0)
                throw new RouteCreationException("ルートが短く作成できません。");

            // バスダクト<IDuctEntity>の長さを「ルート始点側ジョイナ」の始点に合わせて調整する
            _busductApplicationService.AdjustLength(startDuct,leftLift.PrimaryConnector.Origin);

            // HD型：始点ユニット変換は「最終バスダクト確定後」に抑制/確定する
            if (startDuct is RoutingBusductEntity startBusduct &&
                _shvHdStartUnitConversionService.TryConvertHdStart(
                    _routeComponents,
                    _currentModel,
                    startBusduct,
                    leftLift,
                    endPoint,
                    out var hdOnlyDeleted,
                    startConnector,
                    lastLength))
            {
                // The HD conversion succeeded but only deleted the HD part, so the left-lift
                // joiner is still the route's head and busducts continue from its secondary
                // connector.
                if (hdOnlyDeleted)
                {
                    // The return value follows a shared pattern. If the joiner's secondary end is
                    // within 1 mm of the click, no busduct is placed, the connection point snaps
                    // to that end, and the result is true. Otherwise the result is whatever
                    // PlaceBusductSegments returns.
                    _routeComponents.Add(leftLift);
                    var createTrailingSegment = ShouldCreateTrailingBusductSegment(leftLift.SecondaryConnector, endPoint, effectiveKnownDirection);
                    if (!createTrailingSegment)
                    {
                        _connectionPoints[^1] = leftLift.SecondaryConnector.Origin;
                    }
                    return !createTrailingSegment || PlaceBusductSegments(leftLift.SecondaryConnector, endPoint, effectiveKnownDirection);
                }

                // When conversion produced a unit, this cast assumes the unit is now the last
                // entry. If it is not, InvalidCastException is thrown and the catch rolls the call
                // back.
                var routeUnit = (RoutingUnitEntity)_routeComponents[^1];
                var createUnitTrailingSegment = ShouldCreateTrailingBusductSegment(routeUnit.SecondaryConnector, endPoint, effectiveKnownDirection);
                if (!createUnitTrailingSegment)
                {
                    _connectionPoints[^1] = routeUnit.SecondaryConnector.Origin;
                }
                return !createUnitTrailingSegment || PlaceBusductSegments(routeUnit.SecondaryConnector, endPoint, effectiveKnownDirection);
            }

            // This is the no-conversion path. The joiner is appended and busducts run from its
            // secondary connector to the click.
            _routeComponents.Add(leftLift); // 左用ジョイナをコンポーネント、ルートコンポーネントリストに登録
            var createInitialTrailingSegment = ShouldCreateTrailingBusductSegment(leftLift.SecondaryConnector, endPoint, effectiveKnownDirection);
            if (!createInitialTrailingSegment)
            {
                _connectionPoints[^1] = leftLift.SecondaryConnector.Origin;
            }
            return !createInitialTrailingSegment || PlaceBusductSegments(leftLift.SecondaryConnector, endPoint, effectiveKnownDirection);
        }
        catch
        {
            // Any exception, including one from a service or an invalid cast, restores the
            // snapshot and is then rethrown unchanged.
            RestoreRouteStateOnCreationFailure(creationState);
            throw;
        }
    }
    
    /// <summary>
    /// ダクトでないコンポーネントスタートから最初のルートを作成
    /// </summary>
    /// <param name="sourceConnector">始点コネクタ</param>
    /// <param name="endPoint">クリックされたポイント</param>
    public bool CreateFirstRouteFromConnectorStart(
        ConnectorEntity sourceConnector,
        PositionValueObject endPoint,
        DirectionValueObject? knownDirection = null)
    {
        EnsureStructuralParametersConfigured();
        ArgumentNullException.ThrowIfNull(sourceConnector);
        ArgumentNullException.ThrowIfNull(endPoint);

        // This variant places no joiner. Busducts start directly at the source connector, and the
        // start's own connection point is expected to be in the list already from
        // RegisterSelectedComponent.
        var creationState = CaptureRouteCreationState();
        try
        {
            // 配線ルートを決定するためのリストに終点の座標を追加
            _connectionPoints.Add(endPoint);

            var effectiveKnownDirection = _currentModel == ComponentModel.SHV ? null : knownDirection;
            // Example: with the source connector at the origin and the click 0.002 ft away, the
            // distance is below about 0.00328 ft. No busduct is created, the last connection point
            // becomes the connector origin, and the method returns true.
            var createTrailingSegment = ShouldCreateTrailingBusductSegment(sourceConnector, endPoint, effectiveKnownDirection);
            if (!createTrailingSegment)
            {
                _connectionPoints[^1] = sourceConnector.Origin;
            }

            // A false result means PlaceBusductSegments found no segments or hit a PJ segment
            // without a previous busduct. Components it had already appended stay, because only
            // exceptions trigger the rollback.
            return !createTrailingSegment || PlaceBusductSegments(sourceConnector, endPoint, effectiveKnownDirection);
        }
        catch
        {
            RestoreRouteStateOnCreationFailure(creationState);
            throw;
        }
    }
    /// <summary>
    /// ダクトでないコンポーネントをスタートに最初のルートを経由ルートを考慮したSegmentation処理をして作成する
    /// </summary>
    /// <param name="startConnector">始点コネクタ</param>
    /// <param name="endPoint">クリックされたポイント</param>
    /// <param name="knownDirection">使用方向（指定した場合Direction計算を上書き）</param>
    public bool CreateFirstRouteFromConnectorComponentStartWithJoiner(
        ConnectorEntity startConnector,
        PositionValueObject endPoint,
        DirectionValueObject? knownDirection = null)
    {
        EnsureStructuralParametersConfigured();
        ArgumentNullException.ThrowIfNull(startConnector);
        ArgumentNullException.ThrowIfNull(endPoint);

        var creationState = CaptureRouteCreationState();
        try
        {
            // 配線ルートを決定するためのリストに始点と終点の座標を追加
            _connectionPoints.Add(endPoint);

            // 座標を取得
            var sourcePosition = _connectionPoints[^2];
            // The start's shape (index 0) decides whether an SHV elbow route may also convert to a
            // unit. The check is skipped, giving false, when nothing is registered.
            var isStartUnitConversionDisabled =
                _routeComponents.Count > 0 &&
                SHVUnitConversionDomainService.IsUnitConversionDisabledForStart(_currentModel, _routeComponents[0].Shape);

            // Only SHV tries the elbow route here. Other models go straight to joiner creation.
            if (_currentModel == ComponentModel.SHV)
            {
                // For connector starts the duct to trim is resolved from the connector. It may be
                // null, and then the trim callback below does nothing and lastLength is null.
                var connectedDuct = _shvElbowRouteService.ResolveConnectedDuctForConnectorStart(startConnector);
                var lastLength = (connectedDuct as RoutingBusductEntity)?.GetLengthMm();

                // For SHV an applicable elbow route handles the whole click, as in the duct-start
                // method. Otherwise, and for every other model, control falls through to joiner
                // creation.
                if (SHVUnitConversionDomainService.IsElbowRouteApplicable(startConnector, endPoint, _currentModel))
                {
                    var busductRule = IsRouteAllocationEnabled ? ResolveCurrentBusductHdLengthRule() : null;
                    _shvElbowRouteService.CreateElbowRoute(
                        _routeComponents,
                        _currentModel,
                        startConnector,
                        sourcePosition,
                        endPoint,
                        upstreamJoint =>
                        {
                            if (connectedDuct is not null)
                            {
                                _busductApplicationService.AdjustLength(connectedDuct, upstreamJoint.PrimaryConnector.Origin);
                            }
                        },
                        lastLength,
                        connectedDuct as RoutingBusductEntity,
                        allowUnitConversion: !isStartUnitConversionDisabled,
                        IsRouteAllocationEnabled,
                        busductRule);

                    // The last connection point is moved to the elbow route's real end, using the
                    // same rule as the duct-start method.
                    var routeComponent = _routeComponents[^1];
                    _connectionPoints[^1] = routeComponent is RoutingBusductEntity
                        ? (_busductApplicationService.LatestSecondaryConnector?.Origin ?? routeComponent.SelectedConnector.Origin)
                        : routeComponent.SelectedConnector.Origin;
                    return true;
                }
            }

            // joinerTypeの解決
            var effectiveKnownDirection = _currentModel == ComponentModel.SHV ? null : knownDirection;
            // Unlike the duct-start method, there is no early segment check or HD start conversion
            // here. The joiner is created and busducts follow from it.
            var joinerType = JoinerTypeDeterminationService.DetermineJoinerType(startConnector, endPoint, _currentModel, effectiveKnownDirection);

            // LeftLiftを作成 - PreserveRollの判定に新しいJoinerTypeDeterminationServiceを使用
            var leftLift =  _connectorComponentApplicationService.CreateJoinerWithType(
                startConnector, sourcePosition, endPoint, joinerType,
                JoinerTypeDeterminationService.RequiresPreserveRoll(joinerType, _currentModel),
                effectiveKnownDirection);

            // The snap decision is made before the joiner is appended. Either way the joiner stays
            // in the list as the route's second component.
            var createTrailingSegment = ShouldCreateTrailingBusductSegment(leftLift.SecondaryConnector, endPoint, effectiveKnownDirection);
            if (!createTrailingSegment)
            {
                _connectionPoints[^1] = leftLift.SecondaryConnector.Origin;
            }

            // The joiner must be in the list before placement so that busducts and any PJ joiners
            // follow it in order.
            _routeComponents.Add(leftLift);
            var placed = !createTrailingSegment || PlaceBusductSegments(leftLift.SecondaryConnector, endPoint, effectiveKnownDirection);
            // The busduct service's latest busduct is recorded whether or not this call placed
            // one. CreateNextRoute treats a previous busduct with this id as the instance's first
            // busduct and skips unit conversion for it.
            _connectorStartInitialBusductId = _busductApplicationService.LatestBusduct?.Id;
            return placed;
        }
        catch
        {
            RestoreRouteStateOnCreationFailure(creationState);
            throw;
        }
    }

    /// <summary>
    /// 配線コーディネートサービスでルートを作成し必要なジョイナ・バスダクトを作成しコンポーネント登録までを行う
    /// </summary>
    public bool CreateNextRoute(
        PositionValueObject endPoint,
        DirectionValueObject? knownDirection = null)
    {
        // There is no structural-parameter check here. The call depends on a first-route method
        // having run, and otherwise fails at the source-connector lookup when nothing has been
        // created.
        ArgumentNullException.ThrowIfNull(endPoint);
        // The snapshot precedes every change, so a throw anywhere below removes the appended
        // endpoint and any components and created items from this click.
        var creationState = CaptureRouteCreationState();

        try
        {
            // 始点となるコンポーネントの選択コネクタを取得
            var sourceConnector = _busductApplicationService.LatestSecondaryConnector
                ?? CurrentComponent?.SelectedConnector
                ?? throw new InvalidOperationException("接続元コネクタが見つかりません。先にバスダクトを作成してください。");

            // 直前のバスダクトを記録（BF防止用の点列追従に使用するため、Join置き換え前に取得する）
            var previousBusduct = _busductApplicationService.LatestBusduct;
            // The previous busduct and its length are taken before that busduct is trimmed to the
            // new joiner, so conversion services see its length as it was at the click.
            var lastLength = previousBusduct?.GetLengthMm();

            // 直前のバスダクトがInstance作成時に記録した初回バスダクトか判定
            var isInstanceOriginBusduct = previousBusduct is not null
                && _connectorStartInitialBusductId is not null
                && previousBusduct.Id.Equals(_connectorStartInitialBusductId);

            // Joinerに使用させる為にリストに終点の座標を追加
            _connectionPoints.Add(endPoint);

            // 座標を取得
            var sourcePosition = _connectionPoints[^2];

            // The elbow route may convert to a unit unless the previous busduct is the one
            // recorded at instance creation.
            if (SHVUnitConversionDomainService.IsElbowRouteApplicable(sourceConnector, endPoint, _currentModel))
            {
                _shvElbowRouteService.CreateElbowRoute(
                    _routeComponents,
                    _currentModel,
                    sourceConnector,
                    sourcePosition,
                    endPoint,
                    upstreamJoint =>
                    {
                        // The trim applies only when a previous busduct exists. A route that so
                        // far ends in a joiner or unit has nothing to shorten.
                        if (previousBusduct is not null)
                        {
                            _busductApplicationService.AdjustLength(previousBusduct, upstreamJoint.PrimaryConnector.Origin);
                        }
                    },
                    lastLength,
                    previousBusduct,
                    allowUnitConversion: !isInstanceOriginBusduct,
                    IsRouteAllocationEnabled,
                    IsRouteAllocationEnabled ? ResolveCurrentBusductHdLengthRule() : null);

                var routeComponent = _routeComponents[^1];
                _connectionPoints[^1] = routeComponent is RoutingBusductEntity
                    ? (_busductApplicationService.LatestSecondaryConnector?.Origin ?? routeComponent.SelectedConnector.Origin)
                    : routeComponent.SelectedConnector.Origin;
                return true;
            }
            
            // knownDirectionが指定された場合はそれを使用、指定されていない場合のみDirection計算
            var effectiveKnownDirection = _currentModel == ComponentModel.SHV ? null : knownDirection;
            // The caller's direction is dropped for SHV before the joiner type is chosen, in the
            // same way as in the first-route methods.
            var joinerType = JoinerTypeDeterminationService.DetermineJoinerType(sourceConnector, endPoint, _currentModel, effectiveKnownDirection);
            
            // PreserveRollの判定に新しいJoinerTypeDeterminationServiceを使用
            var joiner = _connectorComponentApplicationService.CreateJoinerWithType(
                sourceConnector, sourcePosition, endPoint, joinerType,
                JoinerTypeDeterminationService.RequiresPreserveRoll(joinerType, _currentModel),
                effectiveKnownDirection);

            var busductRule = IsRouteAllocationEnabled ? ResolveCurrentBusductHdLengthRule() : null;
            // This is a length check only. An empty list throws before the previous busduct is
            // trimmed, and the actual placement recalculates from the chosen trailing source.
            var busductSegments = BusductSegmentationDomainService.CalculateSegments(
                joiner.SecondaryConnector.Origin,
                endPoint,
                busductRule?.MaxLengthFt,
                IsRouteAllocationEnabled,
                busductRule);
            if (busductSegments.Count == 0)
                throw new RouteCreationException("ルートが短く作成できません。");

            // 直前のバスダクト終点をジョイナ始点に合わせて調整
            if (previousBusduct is not null)
            {
                // The previous busduct is shortened so that it ends exactly where the new joiner
                // begins.
                _busductApplicationService.AdjustLength(previousBusduct, joiner.PrimaryConnector.Origin);
            }

            // 2回目以降のニーズルート変換:
            // Joinerを削除して2つのバスダクトに分割
            if (!isInstanceOriginBusduct &&
                _currentModel == ComponentModel.SHV &&
                previousBusduct is not null &&
                _shvHdStartUnitConversionService.TryConvertHdStart(
                    _routeComponents,
                    _currentModel,
                    previousBusduct,
                    joiner,
                    endPoint,
                    out var hdOnlyDeleted,
                    sourceConnector,
                    lastLength))
            {
                // HD start conversion is attempted only for SHV, only when a previous busduct
                // exists, and never on the instance's first busduct. When it only deleted the HD
                // part, the joiner is kept.
                if (hdOnlyDeleted)
                {
                    _routeComponents.Add(joiner);
                    // Appending the joiner may leave two JM joiners on the same spot. The merge
                    // drops the earlier one before the trailing source is read from the list tail.
                    MergeLatestTwoJoinersIfCoincident();
                    var routeConnector = _routeComponents[^1].SelectedConnector;
                    var createTrailingSegment = ShouldCreateTrailingBusductSegment(routeConnector, endPoint, effectiveKnownDirection);
                    if (!createTrailingSegment)
                    {
                        _connectionPoints[^1] = routeConnector.Origin;
                    }
                    return !createTrailingSegment || PlaceBusductSegments(routeConnector, endPoint, effectiveKnownDirection);
                }

                // The cast assumes conversion left a unit at the tail. An InvalidCastException
                // rolls the call back.
                var routeUnit = (RoutingUnitEntity)_routeComponents[^1];
                var routeUnitConnector = routeUnit.SecondaryConnector;
                var createUnitTrailingSegment = ShouldCreateTrailingBusductSegment(routeUnitConnector, endPoint, effectiveKnownDirection);
                if (!createUnitTrailingSegment)
                {
                    _connectionPoints[^1] = routeUnitConnector.Origin;
                }
                return !createUnitTrailingSegment || PlaceBusductSegments(routeUnitConnector, endPoint, effectiveKnownDirection);
            }

            // SHVはフレキ接続以外でのユニット変換を行わない
            var convertedRegularUnit =
                !isInstanceOriginBusduct &&
                _unitConversionService.TryConvert(endPoint);

            // There are three outcomes: a unit was created, only the HD part was deleted, or there
            // was no conversion. TryConvert is not called at all when the previous busduct is the
            // instance's first one.
            if (convertedRegularUnit && _unitConversionService.LastCreatedUnit is not null)
            {
                // The joiner and busduct that the unit replaces are removed from the list before
                // the unit is appended. The new joiner created above is not added in this case.
                RemoveLastComponentsForUnitConversion();

                // リストに追加
                // RemoveLastComponentsForUnitConversionで削除したコンポーネント分を補完するためにコンポーネントリストに追加
                var converted = _currentModel == ComponentModel.SHV
                    ? _unitConversionService.LastCreatedUnit.NormalizeDownstreamConnector(endPoint)
                    : _unitConversionService.LastCreatedUnit.NormalizeDownstreamConnectorByFacingDirection(endPoint);
                // The unit's downstream connector is oriented toward the click. SHV uses
                // NormalizeDownstreamConnector and other models use the facing-direction variant.
                _routeComponents.Add(converted);
            }
            else if (convertedRegularUnit && _unitConversionService.LastOperationDeletedHdOnly)
            {
                // ユニット変換でHDのみ削除された場合、直前のバスダクトを削除してからジョイナのみ追加
                RemoveLastBusductComponentIfExists();
                _routeComponents.Add(joiner);
                MergeLatestTwoJoinersIfCoincident();
            }
            else
            {
                // ユニット変換なしまたはSHVはユニット変換しない場合
                _routeComponents.Add(joiner); //左用ジョイナをコンポーネント、ルートコンポーネントリストに登録
            }

            // After a unit conversion the trailing busducts start at the unit's secondary
            // connector. If the tail entry is not a RoutingUnitEntity, the last created unit's own
            // secondary connector is used. Otherwise the trailing source is the tail component's
            // selected connector.
            var sourceConnectorForTrailingSegment = convertedRegularUnit && _unitConversionService.LastCreatedUnit is not null
                ? (_routeComponents[^1] as RoutingUnitEntity)?.SecondaryConnector ?? _unitConversionService.LastCreatedUnit.SecondaryConnector
                : _routeComponents[^1].SelectedConnector;
            // Within 1 mm the click counts as already reached, and the connection point snaps to
            // the source connector instead of creating a busduct.
            var createTrailingRouteSegment = ShouldCreateTrailingBusductSegment(sourceConnectorForTrailingSegment, endPoint, effectiveKnownDirection);
            if (!createTrailingRouteSegment)
            {
                _connectionPoints[^1] = sourceConnectorForTrailingSegment.Origin;
            }
            var placedTrailingRouteSegments = !createTrailingRouteSegment || PlaceBusductSegments(sourceConnectorForTrailingSegment, endPoint, effectiveKnownDirection);
            // If the last placed busduct stops more than 1 mm short of the click, the connection
            // point records where it actually ended. The next CreateNextRoute then uses that end
            // as its source position.
            if (createTrailingRouteSegment &&
                placedTrailingRouteSegments &&
                _routeComponents[^1] is RoutingBusductEntity placedTrailingBusduct &&
                placedTrailingBusduct.SecondaryConnector.Origin.DistanceTo(endPoint) > OneMillimeterToleranceFt)
            {
                _connectionPoints[^1] = placedTrailingBusduct.SecondaryConnector.Origin;
            }
            // The created unit is cleared once it has been consumed, so that a later call's
            // LastCreatedUnit check does not see it again.
            if (convertedRegularUnit)
            {
                _unitConversionService.ClearLastCreatedUnit();
            }
            return placedTrailingRouteSegments;
        }
        catch
        {
            // The rollback also clears the last created unit, so a unit from a failed click cannot
            // leak into the next one.
            RestoreRouteStateOnCreationFailure(creationState);
            throw;
        }
    }

    /// <summary>
    /// ルートコーディネート状態をクリアして初期状態に戻します
    /// </summary>
    public void Reset()
    {
        // Both lists are emptied and every setting returns to its default, so a first-route method
        // cannot run again until structural parameters are set. The length-rule resolver is left
        // as it is.
        _connectionPoints.Clear();
        _routeComponents.Clear();
        _currentRatedVoltage = RatedVoltageValueObject.Default600V;
        _isStructuralParametersConfigured = false;
        _currentModel = ComponentModel.None;
        IsRouteAllocationEnabled = true; // Reset時に有効状態に戻す
        _connectorStartInitialBusductId = null;

        // The creation services are reset as well, so their created lists and latest busduct no
        // longer feed CurrentSourceConnector-style lookups in later routes.
        _connectorComponentApplicationService.Reset();
        _busductApplicationService.Reset();
        _unitConversionService.ClearLastCreatedUnit();
    }

    /// <summary>
    /// プレビュー用のルート部材オブジェクトを作成（Revit要素は作成しない）
    /// </summary>
    /// <param name="sourceConnector">始点コネクタエンティティ</param>
    /// <param name="endPoint">終点座標</param>
    /// <returns>プレビュー用の部材エンティティ</returns>
    public (IReadOnlyList<RoutingJoinerEntity> joiners, IReadOnlyList<RoutingBusductEntity> busducts) CreateRouteForPreview(
        ConnectorEntity sourceConnector,
        PositionValueObject endPoint)
    {
        EnsureStructuralParametersConfigured();
        ArgumentNullException.ThrowIfNull(sourceConnector);
        ArgumentNullException.ThrowIfNull(endPoint);
        
        // The preview uses the source connector's own origin and reads or writes neither
        // _connectionPoints nor _routeComponents.
        var sourcePosition = sourceConnector.Origin;
        
        // The length rule is resolved only when allocation is enabled. With allocation off, no
        // resolver is needed and the maximum length is null.
        var busductSegments = BusductSegmentationDomainService.CalculateSegments(
            sourcePosition,
            endPoint,
            IsRouteAllocationEnabled ? ResolveCurrentBusductHdLengthRule().MaxLengthFt : null,
            IsRouteAllocationEnabled,
            IsRouteAllocationEnabled ? ResolveCurrentBusductHdLengthRule() : null);

        // A click too short for any segment gives two empty arrays rather than an exception.
        if (busductSegments.Count == 0)
        {
            return (Array.Empty<RoutingJoinerEntity>(), Array.Empty<RoutingBusductEntity>());
        }

        var joiners = new List<RoutingJoinerEntity>();
        var busducts = new List<RoutingBusductEntity>();

        // A leading joiner is always placed at the source, so the first preview busduct starts at
        // the joiner's secondary connector.
        var joiner = _connectorComponentApplicationService.CreateJoinerForPreview(sourceConnector, sourcePosition, endPoint);
        joiners.Add(joiner);

        // 最初のバスダクト始点は左用ジョイナの終点（SecondaryConnector）から
        // これによりジョイナが先、バスダクトが後になる正しい順序を保つ
        var nextStart = joiner.SecondaryConnector;

        foreach (var segment in busductSegments)
        {
            // A PJ joiner is inserted only after at least one preview busduct exists. A PJ segment
            // that comes first is simply built from the current start without a joiner.
            if (segment.RequiresPJ && busducts.Count > 0)
            {
                var previousBusduct = busducts[^1];
                var previousEnd = previousBusduct.SecondaryConnector;
                var joiner2 = _connectorComponentApplicationService.CreateJoinerForPreview(previousEnd, previousEnd.Origin, segment.End);
                joiners.Add(joiner2);
                nextStart = joiner2.SecondaryConnector;
            }

            // If the preview busduct is null, it is skipped and nextStart stays put, so the next
            // segment begins from the same connector.
            var busduct = _busductApplicationService.CreateForPreview(nextStart, segment.End, "HD");
            if (busduct is not null)
            {
                busducts.Add(busduct);
                nextStart = busduct.SecondaryConnector;
            }
        }

        return (joiners, busducts);
    }
    
    /// <summary>
    /// 作成済みのコンポーネントを相互に接続する
    /// </summary>
    public void ConnectComponents()
    {
        // 各コンポーネントのSelectedConnectorと、次のコンポーネントのPrimaryConnectorを接続
        for (int i = 0; i < _routeComponents.Count - 1; i++)
        {
            // Components are linked pairwise in list order. The current item's selected connector
            // is connected to the next item's primary connector.
            var current = _routeComponents[i];
            // A next item without a primary connector is skipped, and the link after it is still
            // attempted from that item's selected connector.
            if (_routeComponents[i + 1] is not IDualConnectorComponent next) continue;

            var currentConnector = current.SelectedConnector;
            var primaryConnector = next.PrimaryConnector;

            // Example: for [joiner, busduct, busduct] two connections are made, joiner to first
            // busduct and first busduct to second busduct.
            _connectorRepository.Connect(currentConnector, primaryConnector);
        }
    }

    /// <summary>
    /// 終端コンポーネントを接続する。
    /// バスダクト以外の終端コンポーネントのみの場合は、単一脚J型ジョイナを挿入して接続する。
    /// </summary>
    public void ConnectToEndComponent(IRoutingComponent targetComponent)
    {
        ArgumentNullException.ThrowIfNull(targetComponent);

        var targetConnector = targetComponent.SelectedConnector;
        var sourceConnector = GetCurrentEndSourceConnector();
        // With no created busduct and no registered component there is nothing to connect from,
        // and the call returns without doing anything.
        if (sourceConnector is null) return;

        // For a target that needs an end joiner, a joiner of the rule-chosen type is placed at the
        // target connector's origin.
        if (FillRouteDomainService.ShouldInsertEndJoiner(targetComponent))
        {
            var joinerType = FillRouteDomainService.GetEndJoinerType(targetComponent);
            // The joiner's far point lies 1 unit back from the target connector along the reverse
            // of its direction, which sets the joiner's orientation.
            var newPoint = targetConnector.Origin.MoveInDirection(targetConnector.Direction.Negate(), 1);

            var joiner = _connectorComponentApplicationService.CreateJoinerWithType(
                sourceConnector, targetConnector.Origin, newPoint, joinerType,
                JoinerTypeDeterminationService.RequiresPreserveRoll(joinerType, _currentModel));

            // The end joiner joins the route list, so later SetOutdoorParameters calls include it.
            // The target component itself is not added.
            _routeComponents.Add(joiner);

            _connectorRepository.Connect(sourceConnector, joiner.PrimaryConnector);
            _connectorRepository.Connect(joiner.SecondaryConnector, targetConnector);
        }
        else
        {
            _connectorRepository.Connect(sourceConnector, targetConnector);
        }
    }

    /// <summary>
    /// 終端接続専用：指定したコネクタへ現在終端ソースコネクタから接続する
    /// </summary>
    public void ConnectToEndComponent(ConnectorEntity targetConnector)
    {
        ArgumentNullException.ThrowIfNull(targetConnector);

        var sourceConnector = GetCurrentEndSourceConnector();
        // The source follows the same rule as the other overload: the latest busduct's secondary
        // connector first, then the last route component's selected connector. Without either the
        // call does nothing.
        if (sourceConnector is not null)
        {
            _connectorRepository.Connect(sourceConnector, targetConnector);
        }
    }
    
    /// <summary>
    /// OutDoor系パラメータを設定
    /// </summary>
    /// <param name="isOutdoor">屋外フラグ（1: 屋外, 0: 屋内）</param>
    public void SetOutdoorParameters(bool isOutdoor)
    {
        // Only components still in the list are updated. Entries removed by conversion, merging or
        // rollback are not touched.
        foreach (var component in _routeComponents)
        {
            _routingComponentRepository.SetOutdoorParameter(component, isOutdoor);
        }
    }

    /// <summary>
    /// ユニット変換前に直前の変換対象構成要素（ジョイナ、ユニット、必要に応じてHDバスダクト）をリストから削除する
    /// </summary>
    private void RemoveLastComponentsForUnitConversion()
    {
        // uBでJM+バスダクト構成だった場合はバスダクトの削除を行う
        // 最後のコンポーネントがバスダクトの場合は削除
        if (_routeComponents.Count > 0 && _routeComponents[^1] is RoutingBusductEntity)
        {
            // Removes at most one trailing busduct and then at most one trailing joiner. Example:
            // [..., joiner, busduct] loses both entries, while [..., unit, busduct] loses only the
            // busduct. Entries are only removed from the list here, and nothing is deleted through
            // the services.
            _routeComponents.RemoveAt(_routeComponents.Count - 1);
        }

        // ジョイナの削除
        if (_routeComponents.Count > 0 && _routeComponents[^1] is RoutingJoinerEntity)
        {
            _routeComponents.RemoveAt(_routeComponents.Count - 1);
        }
    }

    /// <summary>
    /// ユニット変換でHDが削除された場合の処理
    /// 直前のバスダクトを削除する
    /// </summary>
    private void RemoveLastBusductComponentIfExists()
    {
        // An empty list is left unchanged.
        if (_routeComponents.Count == 0)
        {
            return;
        }

        // Only a busduct at the tail is removed. A joiner or unit there stays.
        if (_routeComponents[^1] is RoutingBusductEntity)
        {
            _routeComponents.RemoveAt(_routeComponents.Count - 1);
        }
    }

    /// <summary>
    /// Removes the earlier of the last two route components when both are JM joiners whose
    /// positions are within 1 mm, deleting it through the connector service. The newer joiner stays
    /// at the tail. Any other pair, or fewer than two components, leaves the list unchanged.
    /// </summary>
    private void MergeLatestTwoJoinersIfCoincident()
    {
        if (_routeComponents.Count < 2)
        {
            return;
        }

        if (_routeComponents[^2] is not RoutingJoinerEntity previousJoiner ||
            _routeComponents[^1] is not RoutingJoinerEntity latestJoiner)
        {
            return;
        }

        if (previousJoiner.JoinerType != JoinerTypeEnum.JM || latestJoiner.JoinerType != JoinerTypeEnum.JM)
        {
            return;
        }

        if (previousJoiner.Position.DistanceTo(latestJoiner.Position) > OneMillimeterToleranceFt)
        {
            return;
        }

        _connectorComponentApplicationService.DeleteJoiner(previousJoiner);
        _routeComponents.RemoveAt(_routeComponents.Count - 2);
    }

    /// <summary>
    /// The latest busduct's secondary connector takes precedence over the route list, so the end
    /// connection starts from the last busduct the service created, even if the list tail is
    /// something else.
    /// </summary>
    private ConnectorEntity? GetCurrentEndSourceConnector()
    {
        var sourceConnector = _busductApplicationService.LatestSecondaryConnector;
        if (sourceConnector is null && _routeComponents.Count > 0)
        {
            sourceConnector = _routeComponents[^1].SelectedConnector;
        }
        return sourceConnector;
    }

    /// <summary>
    /// Recalculates segments from the given connector and appends one HD busduct per segment. For a
    /// PJ segment it first adds a joiner between the previous busduct and that segment's end. It
    /// returns false for an empty segment list or for a PJ segment that has no preceding busduct,
    /// and true once every segment has been processed.
    /// </summary>
    private bool PlaceBusductSegments(
        ConnectorEntity sourceConnector,
        PositionValueObject endPoint,
        DirectionValueObject? knownDirection = null)
    {
        var effectiveKnownDirection = _currentModel == ComponentModel.SHV ? null : knownDirection;
        // Segments are always recomputed here from this connector, so the early checks in the
        // callers do not constrain what is placed.
        var busductSegments = BusductSegmentationDomainService.CalculateSegments(
            sourceConnector.Origin,
            endPoint,
            IsRouteAllocationEnabled ? ResolveCurrentBusductHdLengthRule().MaxLengthFt : null,
            IsRouteAllocationEnabled,
            IsRouteAllocationEnabled ? ResolveCurrentBusductHdLengthRule() : null);
        if (busductSegments.Count == 0)
        {
            return false;
        }

        RoutingBusductEntity? previousBusduct = null;
        ConnectorEntity currentSource = sourceConnector;

        foreach (var segment in busductSegments)
        {
            if (segment.RequiresPJ)
            {
                // A PJ segment needs a previous busduct to attach its joiner to. Returning false
                // here leaves any entries already appended in place.
                if (previousBusduct == null)
                {
                    return false;
                }

                var previousConnector = previousBusduct.SecondaryConnector;
                // The joiner type for a PJ segment is chosen from the previous busduct's end
                // toward the segment end, with SHV ignoring the given direction.
                var joinerType = JoinerTypeDeterminationService.DetermineJoinerType(previousConnector, segment.End, _currentModel, effectiveKnownDirection);
                var joiner = _connectorComponentApplicationService.CreateJoinerWithType(
                    previousConnector, previousConnector.Origin, segment.End, joinerType,
                    JoinerTypeDeterminationService.RequiresPreserveRoll(joinerType, _currentModel),
                    effectiveKnownDirection);

                // The previous busduct is shortened to the new joiner's primary connector, and the
                // next busduct starts at the joiner's secondary connector.
                _busductApplicationService.AdjustLength(previousBusduct!, joiner.PrimaryConnector.Origin);
                currentSource = joiner.SecondaryConnector;
                _routeComponents.Add(joiner);
            }

            // previousBusduct is overwritten every iteration. If Create returns null, nothing is
            // appended and a following PJ segment causes a false return.
            previousBusduct = _busductApplicationService.Create(currentSource, segment.End, "HD");
            if (previousBusduct is not null)
            {
                _routeComponents.Add(previousBusduct);
            }
        }

        return true;
    }

    /// <summary>
    /// Resolves the length rule for the current model, throwing when no resolver is set or when it
    /// gives null. Callers use it only while IsRouteAllocationEnabled is true.
    /// </summary>
    private BusductHdLengthRuleValueObject ResolveCurrentBusductHdLengthRule()
    {
        if (BusductHdLengthRuleResolver is null)
        {
            throw new InvalidOperationException("バスダクト長さルールのリゾルバが設定されていません。");
        }

        return BusductHdLengthRuleResolver(_currentModel)
            ?? throw new InvalidOperationException($"型式 '{_currentModel}' のバスダクト長さルールを解決できませんでした。");
    }

    /// <summary>
    /// Answers whether a busduct is still needed between the source connector and the click, using
    /// a distance greater than 1 mm. Example: a distance of 0.01 ft is above about 0.00328 ft, so a
    /// segment is placed. The direction argument does not affect the result.
    /// </summary>
    internal static bool ShouldCreateTrailingBusductSegment(
        ConnectorEntity sourceConnector,
        PositionValueObject endPoint,
        DirectionValueObject? knownDirection = null)
    {
        return sourceConnector.Origin.DistanceTo(endPoint) > OneMillimeterToleranceFt;
    }

    /// <summary>
    /// Records the state that the route methods change, so a failed call can be undone back to
    /// exactly these counts.
    /// </summary>
    private RouteCreationStateSnapshot CaptureRouteCreationState()
    {
        return new RouteCreationStateSnapshot(
            _routeComponents.Count,
            _connectionPoints.Count,
            _connectorComponentApplicationService.CreatedConnectorComponents.Count,
            _busductApplicationService.CreatedBusducts.Count,
            _connectorStartInitialBusductId);
    }

    /// <summary>
    /// Truncates each local list to its snapshot size. Example: 3 components before the call and 5
    /// after gives RemoveRange(3, 2). The services then roll their created lists back to the
    /// recorded counts.
    /// </summary>
    private void RestoreRouteStateOnCreationFailure(RouteCreationStateSnapshot snapshot)
    {
        if (_routeComponents.Count > snapshot.RouteComponentCount)
        {
            _routeComponents.RemoveRange(snapshot.RouteComponentCount, _routeComponents.Count - snapshot.RouteComponentCount);
        }

        if (_connectionPoints.Count > snapshot.ConnectionPointCount)
        {
            _connectionPoints.RemoveRange(snapshot.ConnectionPointCount, _connectionPoints.Count - snapshot.ConnectionPointCount);
        }

        _connectorComponentApplicationService.RollbackCreatedComponentsToCount(snapshot.CreatedConnectorComponentCount);
        _busductApplicationService.RollbackCreatedBusductsToCount(snapshot.CreatedBusductCount);

        // The initial busduct id is restored because a failed connector-start call may already
        // have changed it.
        _connectorStartInitialBusductId = snapshot.ConnectorStartInitialBusductId;
        _unitConversionService.ClearLastCreatedUnit();
    }

    /// <summary>
    /// 構造パラメータが設定されているか確認
    /// </summary>
    private void EnsureStructuralParametersConfigured()
    {
        // This guard is called by the first-route methods and the preview. SetStructuralParameters
        // and RegisterSelectedComponent set the flag.
        if (!_isStructuralParametersConfigured)
        {
            throw new InvalidOperationException("構造パラメータが未設定です。先にSetStructuralParametersを呼び出してください。");
        }
    }
}
