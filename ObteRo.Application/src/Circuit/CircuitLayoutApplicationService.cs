/*
 * Lays out a complete route for one circuit. It reads the circuit's path points, places and
 * orients a starting joiner at the first point, then has the routing service build a segment to
 * each remaining point and connect them, all inside one unit of work. For each circuit it
 * remembers the element IDs created and the angle flag used. A repeat Execute for the same circuit
 * therefore deletes the previous result first and flips the joiner's angle choice. The other
 * public methods pass spec, voltage and editability queries through to repositories and domain
 * services.
 */
using ObteRo.Application.Routing;
using ObteRo.Application.UnitOfWork;
using ObteRo.Domain.Circuit;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Application.Circuit;

/// <summary>
/// 回路ルート敷設アプリケーションサービス<br/>
/// 回路パスに基づいて、トランクジョイナー → レース経路 → 末端フィーダーを連結した
/// 完全なルートを生成するユースケースを担う。
/// </summary>
public class CircuitLayoutApplicationService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICircuitRepository _circuitRepository;
    private readonly IJoinerRepository _joinerRepository;
    private readonly IElementRepository _elementRepository;
    private readonly RoutingCoordinationApplicationService _routingService;
    private readonly ICircuitLayoutSpecRepository _specRepository;
    private readonly ICircuitLayoutRatedVoltageRepository _ratedVoltageRepository;
    /// <summary>
    /// Element IDs from the last successful Execute of each circuit. The next Execute for that
    /// circuit deletes them before building a new route.
    /// </summary>
    private readonly Dictionary<ElementIdValueObject, List<ElementIdValueObject>> _elementIdsByCircuit = new();
    /// <summary>
    /// Angle flag used by the last successful Execute of each circuit. It is read by
    /// ComputeNextAngleFlag to alternate the starting joiner's orientation.
    /// </summary>
    private readonly Dictionary<ElementIdValueObject, bool> _angleAdjustmentFlags = new();

    /// <summary>
    /// <see cref="CircuitLayoutApplicationService"/> インスタンスを生成する。
    /// </summary>
    /// <param name="unitOfWork">トランザクション制御で利用する <see cref="IUnitOfWork"/>。</param>
    /// <param name="circuitRepository">回路データへアクセスする <see cref="ICircuitRepository"/>。</param>
    /// <param name="joinerRepository">ジョイナー生成・回転操作を担う <see cref="IJoinerRepository"/>。</param>
    /// <param name="elementRepository">作成済み要素を削除するための <see cref="IElementRepository"/>。</param>
    /// <param name="routingService">ルート配線を担う <see cref="RoutingCoordinationApplicationService"/>。</param>
    /// <param name="specRepository">回路設定を保持する <see cref="ICircuitLayoutSpecRepository"/>。</param>
    /// <param name="ratedVoltageRepository">定格電圧オプションを問い合わせる <see cref="ICircuitLayoutRatedVoltageRepository"/>。</param>
    public CircuitLayoutApplicationService(
        IUnitOfWork unitOfWork,
        ICircuitRepository circuitRepository,
        IJoinerRepository joinerRepository,
        IElementRepository elementRepository,
        RoutingCoordinationApplicationService routingService,
        ICircuitLayoutSpecRepository specRepository,
        ICircuitLayoutRatedVoltageRepository ratedVoltageRepository)
    {
        // All seven dependencies are required, so a missing one fails at construction rather than
        // midway through a layout.
        ArgumentNullException.ThrowIfNull(unitOfWork);
        ArgumentNullException.ThrowIfNull(circuitRepository);
        ArgumentNullException.ThrowIfNull(joinerRepository);
        ArgumentNullException.ThrowIfNull(elementRepository);
        ArgumentNullException.ThrowIfNull(routingService);
        ArgumentNullException.ThrowIfNull(specRepository);
        ArgumentNullException.ThrowIfNull(ratedVoltageRepository);

        _unitOfWork = unitOfWork;
        _circuitRepository = circuitRepository;
        _joinerRepository = joinerRepository;
        _elementRepository = elementRepository;
        _routingService = routingService;
        _specRepository = specRepository;
        _ratedVoltageRepository = ratedVoltageRepository;
    }

    /// <summary>
    /// すべての回路を取得する。
    /// </summary>
    /// <returns>回路一覧（ <see cref="CircuitEntity"/> ）。</returns>
    public IReadOnlyList<CircuitEntity> GetAllCircuits()
    {
        return _circuitRepository.GetAllCircuits();
    }

    /// <summary>
    /// 指定された回路IDの回路経路を取得する。
    /// </summary>
    /// <param name="circuitId">回路を識別する <see cref="ElementIdValueObject"/> 。</param>
    /// <returns>回路経路（ <see cref="CircuitPathValueObject"/> ）。</returns>
    public CircuitPathValueObject GetCircuitPath(ElementIdValueObject circuitId)
    {
        ArgumentNullException.ThrowIfNull(circuitId);

        return _circuitRepository.GetCircuitPath(circuitId);
    }

    /// <summary>
    /// 選択肢として提示可能な回路（LayoutSpec）の一覧を取得する。<br/>
    /// カテゴリがCircuitであるすべてのアイテムのローディング名と回路識別パラメータ値を返す。
    /// </summary>
    /// <returns>
    /// 回路一覧（ <see cref="CircuitLayoutSpecValueObject"/> ）。
    /// </returns>
    public IReadOnlyList<CircuitLayoutSpecValueObject> GetAllSpecs()
    {
        return _specRepository.GetAllSpecs();
    }

    /// <summary>
    /// 定格電圧の選択肢を取得する。<br/>
    /// 編集不可の場合は固定値の単一値を返す。
    /// </summary>
    /// <param name="model">基準機構セグメントの形名。</param>
    /// <returns>定格電圧一覧（編集不可の場合は固定値 1項目）。</returns>
    public IReadOnlyList<RatedVoltageValueObject> GetRatedVoltageOptions(ComponentModel model)
    {
        // For a model whose voltage cannot be edited, the repository is not queried and the single
        // fixed voltage is returned.
        if (!CircuitLayoutRatedVoltageSelectionDomainService.CanEdit(model))
        {
            return [CircuitLayoutRatedVoltageSelectionDomainService.GetFixedRatedVoltage()];
        }

        return _ratedVoltageRepository.GetAvailableRatedVoltages(model);
    }

    /// <summary>
    /// 基準機構セグメントの形名に対して定格電圧指定UIを使用可能かを判定する。
    /// </summary>
    /// <param name="model">基準機構セグメントの形名。</param>
    /// <returns>定格電圧指定UIを使用可能な場合 <c>true</c> 。</returns>
    public bool CanEditRatedVoltage(ComponentModel model)
        => CircuitLayoutRatedVoltageSelectionDomainService.CanEdit(model);

    /// <summary>
    /// 配線距離差調整指定入力を使用可能かを判定する。
    /// </summary>
    /// <param name="model">基準機構セグメントの形名。</param>
    /// <returns>使用可能な場合 <c>true</c> 。</returns>
    public bool CanEditWiringMethod(ComponentModel model)
        => WiringMethodEditabilityDomainService.CanEdit(model);

    /// <summary>
    /// 屋外指定入力を使用可能かを判定する。
    /// </summary>
    /// <param name="model">基準機構セグメントの形名。</param>
    /// <returns>使用可能な場合 <c>true</c> 。</returns>
    public bool CanEditOutdoorParameter(ComponentModel model)
        => OutdoorParameterEditabilityDomainService.CanEdit(model);

    /// <summary>
    /// 屋外フラグを形名規則に従って正規化する。
    /// </summary>
    /// <param name="isOutdoor">元の屋外フラグ値。</param>
    /// <param name="model">基準機構セグメントの形名。</param>
    /// <returns>形名規則による正規化後の屋外フラグ値。</returns>
    public bool NormalizeOutdoorFlag(bool isOutdoor, ComponentModel model)
        => OutdoorParameterEditabilityDomainService.NormalizeOutdoorFlag(isOutdoor, model);

    /// <summary>
    /// 全ての回路の定格電圧選択肢をキャッシュに事前取得する。<br/>
    /// キャッシュされた値はダイアログ内でのUI操作中の連続クエリを減らすために使用される。
    /// </summary>
    public void LoadAllRatedVoltages()
    {
        // Queries available voltages only for specs whose model allows editing, and discards the
        // results. Any reuse of them depends on what the repository keeps from these calls.
        foreach (var spec in _specRepository.GetAllSpecs())
        {
            if (CircuitLayoutRatedVoltageSelectionDomainService.CanEdit(spec.ModelType))
            {
                _ratedVoltageRepository.GetAvailableRatedVoltages(spec.ModelType);
            }
        }
    }

    /// <summary>
    /// 指定された回路IDに対して、回路経路に基づいてジョイナー経由のルートを生成して配置する。
    /// </summary>
    /// <param name="circuitId">回路を識別する <see cref="ElementIdValueObject"/> 。</param>
    /// <param name="model">形名（型式記号）。</param>
    /// <param name="isOutdoor">屋内/屋外フラグ。</param>
    /// <param name="wiringSystem">配線系統値オブジェクト。</param>
    /// <param name="material">材質値オブジェクト。</param>
    /// <param name="ratedCurrent">定格電流値オブジェクト。</param>
    /// <param name="ratedVoltage">定格電圧値オブジェクト。</param>
    /// <param name="isRouteAllocationEnabled">ジョイナー回転前の配線値を利用するかどうか。</param>
    /// <returns>ルート生成に成功した場合 <c>true</c> 。</returns>
    public bool Execute(
        ElementIdValueObject circuitId,
        ComponentModel model,
        bool isOutdoor,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        RatedVoltageValueObject ratedVoltage,
        bool isRouteAllocationEnabled = true)
    {
        ArgumentNullException.ThrowIfNull(circuitId);
        ArgumentNullException.ThrowIfNull(wiringSystem);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(ratedCurrent);
        ArgumentNullException.ThrowIfNull(ratedVoltage);

        var circuitPath = _circuitRepository.GetCircuitPath(circuitId);
        // CreateStartingJoiner reads path points 0, 1 and 2, so a path that is null or has fewer
        // than three points returns false before any transaction starts.
        if (circuitPath is null || circuitPath.Count < 3)
        {
            return false;
        }

        // Worked example: with no stored entry the flag is true. After a successful run with true
        // it becomes false, then true again. The flag is stored only on success, so a failed run
        // does not advance it.
        var useOppositeAngle = ComputeNextAngleFlag(circuitId);

        // The transaction begins before the old elements are deleted. Deletion and the new route
        // are therefore committed or rolled back together.
        _unitOfWork.Begin("CircuitLayoutRouting");

        try
        {
            // Removes the elements from the previous successful run of this circuit. The
            // dictionary entry itself is replaced only at commit.
            DeletePreviousComponents(circuitId);

            // The routing service is reset, then given the allocation flag and structural
            // parameters. The same five parameters also go to the joiner repository, so the joiner
            // and the segments are built from one specification.
            _routingService.Reset();
            _routingService.IsRouteAllocationEnabled = isRouteAllocationEnabled;
            _routingService.SetStructuralParameters(model, wiringSystem, material, ratedCurrent, ratedVoltage);
            _joinerRepository.SetStructuralParameters(model, wiringSystem, material, ratedCurrent, ratedVoltage);

            // Registering the starting joiner lets the routing service continue the route from it.
            var startJoiner = CreateStartingJoiner(circuitPath, model, useOppositeAngle);
            _routingService.RegisterSelectedComponent(startJoiner);

            // Worked example: a path of four points places the joiner at point 0 and creates the
            // first segment from its secondary connector to point 1. CreateNextRoute then extends
            // the route to point 2 and to point 3.
            _routingService.CreateFirstRouteFromConnectorStart(
                startJoiner.SecondaryConnector,
                circuitPath[1],
                null);

            for (var i = 2; i < circuitPath.Count; i++)
            {
                _routingService.CreateNextRoute(circuitPath[i], null);
            }

            // Components are connected only after every segment exists. The outdoor flag is
            // normalized by the model's rules rather than applied as entered.
            _routingService.ConnectComponents();
            _routingService.SetOutdoorParameters(OutdoorParameterEditabilityDomainService.NormalizeOutdoorFlag(isOutdoor, model));

            // IDs are gathered before Commit but stored only after Commit succeeds, so the record
            // always matches a committed run.
            var createdIds = CollectCreatedElementIds();

            _unitOfWork.Commit();

            _elementIdsByCircuit[circuitId] = createdIds;
            _angleAdjustmentFlags[circuitId] = useOppositeAngle;
            return true;
        }
        catch
        {
            // On any exception the work is rolled back and the exception rethrown. Both
            // dictionaries stay unchanged and still describe the last successful run.
            _unitOfWork.Rollback();
            throw;
        }
    }

    /// <summary>
    /// 指定された回路IDに対する角度補正フラグを算出する。<br/>
    /// 同じ回路に既に前回の角度補正が適用されている場合は、それを解除するためにフラグを反転する。
    /// </summary>
    /// <param name="circuitId">回路ID。</param>
    /// <returns>次回の角度補正フラグ値。</returns>
    private bool ComputeNextAngleFlag(ElementIdValueObject circuitId)
    {
        return !(_angleAdjustmentFlags.TryGetValue(circuitId, out var previous) && previous);
    }

    private void DeletePreviousComponents(ElementIdValueObject circuitId)
    {
        // A circuit with no successful Execute so far has nothing recorded, so nothing is deleted.
        if (!_elementIdsByCircuit.TryGetValue(circuitId, out var previousIds))
        {
            return;
        }

        foreach (var elementId in previousIds)
        {
            _elementRepository.Delete(elementId);
        }
    }

    /// <summary>
    /// ルートの始点となるジョイナーを生成・配置する。
    /// </summary>
    /// <param name="circuitPath">回路経路。<paramref name="circuitPath"/>[0] をジョイナー設置位置として使用する。</param>
    /// <param name="model">ジョイナー種別を判別する形名。</param>
    /// <param name="angleFlag">角度補正フラグ。</param>
    private RoutingJoinerEntity CreateStartingJoiner(
        CircuitPathValueObject circuitPath,
        ComponentModel model,
        bool angleFlag)
    {
        // ルートの始点位置とその隣接位置を取得する
        var firstLocation = circuitPath[0];
        var secondLocation = circuitPath[1];
        var thirdLocation = circuitPath[2];

        // 1stジョイナーが基準コネクタから伸びる矢印方向
        var primaryEndToStart = secondLocation.DirectionTo(firstLocation);
        // The secondary direction is derived from the incoming direction (point 1 toward point 0),
        // the outgoing direction (point 1 toward point 2) and the angle flag. This step is why
        // three points are required.
        var secondaryDirection = JoinerRotationCalculationService.ResolveStartingJoinerSecondaryDirection(
            primaryEndToStart,
            secondLocation.DirectionTo(thirdLocation),
            angleFlag);

        // 形名からジョイナータイプを判別して、作成
        var joinerType = JoinerTypeDeterminationService.DetermineStartingJoinerType(model);
        // The joiner type comes from the model. Up to three rotations follow, and each replaces
        // the joiner variable, so every later step reads connector directions after the previous
        // rotation.
        var joiner = _joinerRepository.Create(firstLocation, joinerType);

        // ① 1stコネクタの方向 に合わせて回転させる
        var firstRotation = JoinerRotationCalculationService.CalculatePrimaryRotation(
            primaryEndToStart.Negate(),
            joiner.PrimaryConnector.Direction);
        // First rotation: aligns the primary connector with the negated point-1-to-point-0
        // direction. A null result means no turn is needed.
        if (firstRotation is not null)
        {
            joiner = _joinerRepository.Rotate(joiner, firstRotation);
        }

        // ② 回転させたジョイナーの向きが定まったので2ndコネクタの向きを合わせる
        //     2ndコネクタの方向ベクトルと平面法線の外積をとり、その単位ベクトルを求める
        var relativedirectionVector = joiner.SecondaryConnector.Direction.CrossProduct(joiner.SecondaryConnector.PlaneNormal);

        // If the secondary direction is parallel to the plane normal, the cross product is zero
        // and cannot be normalized, so the plane normal is used instead.
        var joinerSecondaryDirection = relativedirectionVector.IsZero()
            ? joiner.SecondaryConnector.PlaneNormal.Normalize()
            : relativedirectionVector.Normalize();

        // Second rotation: works from the secondary connector's direction after the first rotation
        // and the perpendicular just computed, matched against the resolved secondary direction.
        var secondRotation = JoinerRotationCalculationService.CalculateSecondaryRotation(
            // 1stジョイナーが基準コネクタから伸びる矢印とは反対向きのベクトル
            primaryEndToStart.Negate(),
            secondaryDirection,
            joiner.SecondaryConnector.Direction,
            joinerSecondaryDirection,
            secondaryDirection,
            joinerType,
            false);
        if (secondRotation is not null)
        {
            joiner = _joinerRepository.Rotate(joiner, secondRotation);
        }

        // ③ 2ndコネクタの方向調整
        var secondaryAdjustmentVector = firstLocation.DirectionTo(secondLocation);
        // Third rotation: compares the secondary connector, after the second rotation, with the
        // direction from point 0 to point 1. It is applied only when an adjustment is returned.
        var nextAdjustment = JoinerRotationCalculationService.ResolveStartingJoinerDirectionAdjustment(
            joinerType,
            joiner.SecondaryConnector.Direction,
            joiner.SecondaryConnector.PlaneNormal,
            secondaryAdjustmentVector);

        if (nextAdjustment is not null)
        {
            joiner = _joinerRepository.Rotate(joiner, nextAdjustment);
        }

        return joiner;
    }

    private List<ElementIdValueObject> CollectCreatedElementIds()
    {
        var ids = new List<ElementIdValueObject>();
        // Only the routing service's RouteComponents are collected. The starting joiner's ID is
        // not added separately here.
        ids.AddRange(_routingService.RouteComponents.Select(c => c.Id));

        return ids;
    }
}
