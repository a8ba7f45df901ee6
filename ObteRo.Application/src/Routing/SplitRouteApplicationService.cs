/*
 * Splits one busduct into a chain of shorter busducts joined by joiners, then reconnects that
 * chain to the components the original was attached to. The public methods form a pipeline.
 * SelectBusduct picks the component. GetTerminalConnectors finds the neighbouring connectors at
 * its two ends. GetEffectiveSplitEndPoints turns them into the span to split. ExecuteSplit builds
 * the new pieces. ConnectComponents takes those lists and the neighbouring connectors and links
 * them. All shared state lives in the four injected repositories, and ExecuteSplit loads
 * structural parameters into the duct and joiner repositories before it creates any piece.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Routing;

namespace ObteRo.Application.Routing;

/// <summary>
/// バスダクト分割処理のアプリケーションサービス
/// </summary>
public class SplitRouteApplicationService
{
    /// <summary>
    /// The connector repository serves both the busduct's own connectors and the connectors of its
    /// neighbours, and it also makes the links in ConnectComponents.
    /// </summary>
    private readonly IRoutingComponentRepository _routingComponentRepository;
    private readonly IConnectorRepository _connectorRepository;
    private readonly IDuctRepository _ductRepository;
    private readonly IJoinerRepository _joinerRepository;

    /// <summary>
    /// SplitRouteApplicationServiceのコンストラクタ
    /// </summary>
    /// <param name="routingComponentRepository">ルーティング構成要素リポジトリ</param>
    /// <param name="connectorRepository">コネクタリポジトリ</param>
    /// <param name="ductRepository">ダクトリポジトリ</param>
    /// <param name="joinerRepository">継手リポジトリ</param>
    public SplitRouteApplicationService(
        IRoutingComponentRepository routingComponentRepository,
        IConnectorRepository connectorRepository,
        IDuctRepository ductRepository,
        IJoinerRepository joinerRepository)
    {
        // Failing at construction lets every later method use the fields without checking them.
        ArgumentNullException.ThrowIfNull(routingComponentRepository, nameof(routingComponentRepository));
        ArgumentNullException.ThrowIfNull(connectorRepository, nameof(connectorRepository));
        ArgumentNullException.ThrowIfNull(ductRepository, nameof(ductRepository));
        ArgumentNullException.ThrowIfNull(joinerRepository, nameof(joinerRepository));

        _routingComponentRepository = routingComponentRepository;
        _connectorRepository = connectorRepository;
        _ductRepository = ductRepository;
        _joinerRepository = joinerRepository;
    }

    /// <summary>
    /// ユーザーにバスダクトを選択させる（コネクタの接続状態に関係なく）
    /// </summary>
    /// <returns>選択されたバスダクトと選択位置のタプル</returns>
    public (IRoutingComponent busduct, PositionValueObject selectedPosition) SelectBusduct()
    {
        // The selected position is passed back to the caller and is not used anywhere in this
        // class.
        return _routingComponentRepository.SelectRoutingComponentRegardlessOfConnector();
    }

    /// <summary>
    /// バスダクトの始端コネクタと終端コネクタを取得
    /// </summary>
    /// <param name="busduct">バスダクト</param>
    /// <returns>ユニークな始端コネクタと終端コネクタのタプル（取得失敗時はnull）</returns>
    public (ConnectorEntity? startConnector, ConnectorEntity? endConnector) GetTerminalConnectors(IRoutingComponent busduct)
    {
        ArgumentNullException.ThrowIfNull(busduct, nameof(busduct));

        // These are the busduct's own end connectors, not the ones it is attached to.
        var connectorPair = _connectorRepository.GetPrimaryAndSecondaryConnectors(busduct.Id);
        
        if (!connectorPair.HasValue)
        {
            // A busduct with no connector pair yields two open ends instead of an exception,
            // unlike GetBusductEndPoints.
            return (null, null);
        }
        // Each own connector is resolved to the connector it is joined to. Either result may be
        // null, and GetEffectiveSplitEndPoints and ConnectComponents treat a null as an end with
        // nothing attached.
        var primaryConnected = _connectorRepository.GetConnectedConnector(connectorPair.Value.Item1);
        var secondaryConnected = _connectorRepository.GetConnectedConnector(connectorPair.Value.Item2);
        
        // 始端と終端のコネクタを返す
        return (primaryConnected, secondaryConnected);
    }

    /// <summary>
    /// バスダクトの両端の座標を取得
    /// </summary>
    /// <param name="busduct">バスダクト</param>
    /// <returns>プライマリ側と反対側の座標のタプル</returns>
    /// <exception cref="InvalidOperationException">コネクタ情報が取得できない場合</exception>
    public (PositionValueObject startPosition, PositionValueObject endPosition) GetBusductEndPoints(IRoutingComponent busduct)
    {
        ArgumentNullException.ThrowIfNull(busduct, nameof(busduct));

        var connectorPair = _connectorRepository.GetPrimaryAndSecondaryConnectors(busduct.Id);
        if (connectorPair.HasValue)
        {
            var (primaryConn, secondaryConn) = connectorPair.Value;
            // The end points are the origins of the busduct's own primary and secondary
            // connectors, in that order.
            return (primaryConn.Origin, secondaryConn.Origin);
        }

        // Reached only when the repository returns no connector pair.
        throw new InvalidOperationException("バスダクトのコネクタが取得できませんでした。");
    }

    /// <summary>
    /// 接続先コネクタに基づいた有効な分割範囲を取得する
    /// </summary>
    /// <param name="busduct">分割対象のバスダクト</param>
    /// <param name="startConnector">始端コネクタ</param>
    /// <param name="endConnector">終端コネクタ</param>
    /// <returns>有効な分割開始位置と終了位置</returns>
    public (PositionValueObject effectiveStartPosition, PositionValueObject effectiveEndPosition) GetEffectiveSplitEndPoints(
        IRoutingComponent busduct, 
        ConnectorEntity? startConnector, 
        ConnectorEntity? endConnector)
    {
        ArgumentNullException.ThrowIfNull(busduct, nameof(busduct));

        // バスダクトの両端座標を取得
        var (startPosition, endPosition) = GetBusductEndPoints(busduct);

        // A neighbour's origin overrides the busduct's own end. For example, with no start
        // connector and an end connector at (5000,0,0), the result is (primary origin of the
        // busduct, (5000,0,0)).
        return (
            startConnector?.Origin ?? startPosition,
            endConnector?.Origin ?? endPosition
        );
    }


    /// <summary>
    /// バスダクトの分割を実行
    /// </summary>
    /// <param name="originalBusduct">元のバスダクト</param>
    /// <param name="startPosition">分割開始位置</param>
    /// <param name="endPosition">分割終了位置</param>
    /// <param name="splitLengths">分割長さリスト</param>
    /// <param name="splitOnce">一回だけ分けるフラグ（デフォルト: false）</param>
    /// <param name="referencePosition">分割範囲と長さを照らし合わせる基準点（デフォルト: 配線開始位置）</param>
    /// <returns>分割されたバスダクトと継手のリスト</returns>
    /// <exception cref="InvalidOperationException">分割処理に失敗した場合</exception>
    public (List<RoutingBusductEntity> busducts, List<RoutingJoinerEntity> joiners) ExecuteSplit(
        IRoutingComponent originalBusduct,
        PositionValueObject startPosition,
        PositionValueObject endPosition,
        SplitLengthsValueObject splitLengths,
        bool splitOnce = false,
        PositionValueObject? referencePosition = null)
    {
        ArgumentNullException.ThrowIfNull(originalBusduct, nameof(originalBusduct));
        ArgumentNullException.ThrowIfNull(startPosition, nameof(startPosition));
        ArgumentNullException.ThrowIfNull(endPosition, nameof(endPosition));
        ArgumentNullException.ThrowIfNull(splitLengths, nameof(splitLengths));

        // 元のバスダクトの構造パラメータでリポジトリを初期化
        _ductRepository.SetStructuralParameters(
            originalBusduct.Model,
            originalBusduct.WiringSystem,
            originalBusduct.Material,
            originalBusduct.RatedCurrent,
            originalBusduct.RatedVoltage);

        // Giving the joiner repository the same parameters makes the joiners match the busduct's
        // model, wiring, material and ratings.
        _joinerRepository.SetStructuralParameters(
            originalBusduct.Model,
            originalBusduct.WiringSystem,
            originalBusduct.Material,
            originalBusduct.RatedCurrent,
            originalBusduct.RatedVoltage);

        // 分割セグメントを計算
        var segments = splitLengths.CalculateSegments(startPosition, endPosition, splitOnce, referencePosition);

        // バスダクトの作成処理 - 元のバスダクトのコネクタから開始
        var (primaryConn, secondaryConn) = _connectorRepository.GetPrimaryAndSecondaryConnectors(originalBusduct.Id)
            ?? throw new InvalidOperationException("元のバスダクトのコネクタが取得できませんでした。");

        // The first new busduct is created from the original's primary connector.
        var currentConnector = primaryConn;
        var createdBusducts = new List<RoutingBusductEntity>();
        var createdJoiners = new List<RoutingJoinerEntity>();

        for (int i = 0; i < segments.Count; i++)
        {
            // Consecutive segments share a point: a segment's End is where its joiner is placed.
            var segment = segments[i];

            // セグメントの始点と終点からバスダクトを作成
            var busduct = _ductRepository.CreateByTwoPoints(
                segment.Start,
                segment.End,
                "HD", currentConnector)
                ?? throw new InvalidOperationException("バスダクトの作成に失敗しました。");
            // After this step the secondary connector is the end nearer segment.End. Joiner type,
            // rotation and ConnectComponents all read that end.
            var normalizedBusduct = NormalizeBusductConnectorOrder(busduct, segment.End);
            
            // 最初のバスダクトを作成した後で、元のバスダクトを削除
            if (i == 0)
            {
                // 元のバスダクトを削除（型チェック付き）
                if (originalBusduct is IDuctEntity originalDuct)
                {
                    // The original is deleted only after the first replacement has been created,
                    // so a failure in that first creation leaves it in place. A component that is
                    // not an IDuctEntity is never deleted. From here on currentConnector holds the
                    // first new busduct's primary connector and is not reassigned on later
                    // iterations.
                    _ductRepository.Delete(originalDuct);
                }
                
                // 次のバスダクト用にコネクタを更新
                currentConnector = normalizedBusduct.PrimaryConnector;
            }

            // バスダクト一覧に追加
            createdBusducts.Add(normalizedBusduct);

            // 継手を作成（最後のバスダクト以外）
            if (i < segments.Count - 1)
            {
                // 継手タイプを判定（ダクト終端から目標位置への方向ベクトルで角度判定）
                var joinerType = JoinerTypeDeterminationService.DetermineJoinerType(
                    normalizedBusduct.SecondaryConnector,
                    endPosition,
                    originalBusduct.Model);

                // 継手を作成
                var joiner = _joinerRepository.Create(segment.End, joinerType);

                // The type comes from the direction out of the duct's secondary connector toward
                // the overall endPosition. The roll flag depends on that type and on the original
                // model.
                joiner = ApplyJoinerRotations(
                    joiner,
                    normalizedBusduct,
                    segment.End,
                    endPosition,
                    joinerType,
                    JoinerTypeDeterminationService.RequiresPreserveRoll(joinerType, originalBusduct.Model));

                // With n segments there are n-1 joiners, and joiner i sits between busduct i and
                // busduct i+1.
                createdJoiners.Add(joiner);
            }
        }

        // The pieces are not yet connected to each other or to the neighbours; ConnectComponents
        // does that.
        return (createdBusducts, createdJoiners);
    }

    /// <summary>
    /// 分割されたコンポーネントを接続
    /// </summary>
    /// <param name="busducts">バスダクトのリスト</param>
    /// <param name="joiners">継手のリスト</param>
    /// <param name="startConnector">始端コネクタ</param>
    /// <param name="endConnector">終端コネクタ</param>
    public void ConnectComponents(
        List<RoutingBusductEntity> busducts, 
        List<RoutingJoinerEntity> joiners,
        ConnectorEntity? startConnector,
        ConnectorEntity? endConnector)
    {
        // The lists are expected in ExecuteSplit's order, with busducts alternating with the
        // joiners between them.
        ArgumentNullException.ThrowIfNull(busducts, nameof(busducts));
        ArgumentNullException.ThrowIfNull(joiners, nameof(joiners));

        // An empty busduct list connects nothing, and any joiners passed in are ignored.
        if (busducts.Count == 0) return;

        // 始端コネクタとの接続
        if (startConnector != null)
        {
            // A null start connector leaves the first busduct's primary end unconnected.
            _connectorRepository.Connect(startConnector, busducts[0].PrimaryConnector);
        }

        // バスダクトと継手の接続（完全交互パターン）
        for (int i = 0; i < joiners.Count; i++)
        {
            // バスダクト → 継手
            _connectorRepository.Connect(busducts[i].SecondaryConnector, joiners[i].PrimaryConnector);
            
            // 継手 → 次のバスダクト（パターン統一）
            if (i + 1 < busducts.Count)
            {
                // The bound check keeps the index inside the busduct list when there are as many
                // joiners as busducts.
                _connectorRepository.Connect(joiners[i].SecondaryConnector, busducts[i + 1].PrimaryConnector);
            }
        }

        // 終端コネクタとの接続
        if (endConnector != null)
        {
            // With 3 busducts and 2 joiners the links are start→B0, B0→J0→B1, B1→J1→B2 and B2→end.
            _connectorRepository.Connect(busducts[^1].SecondaryConnector, endConnector);
        }
    }

    /// <summary>
    /// 次区間の基準となる終端コネクタが必ずSecondary側になるように正規化
    /// </summary>
    /// <param name="busduct">バスダクト</param>
    /// <param name="downstreamTarget">次区間の基準点</param>
    /// <returns>コネクタ順序を正規化したバスダクト</returns>
    private RoutingBusductEntity NormalizeBusductConnectorOrder(
        RoutingBusductEntity busduct,
        PositionValueObject downstreamTarget)
    {
        // Both ends are measured against the same point, the end of the segment that was just
        // created.
        var primaryDistance = busduct.PrimaryConnector.Origin.DistanceTo(downstreamTarget);
        var secondaryDistance = busduct.SecondaryConnector.Origin.DistanceTo(downstreamTarget);

        // On a tie the busduct is kept as it is, so equal distances never trigger a swap.
        if (secondaryDistance <= primaryDistance)
        {
            return busduct;
        }

        // Swapping rebuilds the entity with the same Id and the two connectors exchanged. The Shv
        // variant carries width and height, while the EbdSst variant carries the model. Any other
        // subtype is returned unswapped, even when its primary end is nearer.
        return busduct switch
        {
            ShvRoutingBusductEntity shvBusduct => new ShvRoutingBusductEntity(
                shvBusduct.Id,
                shvBusduct.SecondaryConnector,
                shvBusduct.PrimaryConnector,
                shvBusduct.Shape,
                shvBusduct.TypeName,
                shvBusduct.WiringSystem,
                shvBusduct.Material,
                shvBusduct.RatedCurrent,
                shvBusduct.LengthMm,
                shvBusduct.WidthMm,
                shvBusduct.HeightMm,
                shvBusduct.RatedVoltage),

            EbdSstRoutingBusductEntity ebdSstBusduct => new EbdSstRoutingBusductEntity(
                ebdSstBusduct.Id,
                ebdSstBusduct.SecondaryConnector,
                ebdSstBusduct.PrimaryConnector,
                ebdSstBusduct.Model,
                ebdSstBusduct.Shape,
                ebdSstBusduct.TypeName,
                ebdSstBusduct.WiringSystem,
                ebdSstBusduct.Material,
                ebdSstBusduct.RatedCurrent,
                ebdSstBusduct.LengthMm,
                ebdSstBusduct.RatedVoltage),

            _ => busduct,
        };
    }

    /// <summary>
    /// 継手をダクトとの関係、配置位置、継手タイプに基づいて適切に回転させる
    /// </summary>
    /// <param name="joiner">回転させる継手</param>
    /// <param name="busduct">継手に接続されるダクト</param>
    /// <param name="currentPosition">現在の継手配置位置</param>
    /// <param name="targetPosition">分割目標位置</param>
    /// <param name="joinerType">継手のタイプ</param>
    /// <param name="preserveRoll">ロール軸を維持するかどうか（特定継手用）</param>
    /// <returns>回転後の継手</returns>
    private RoutingJoinerEntity ApplyJoinerRotations(
        RoutingJoinerEntity joiner,
        RoutingBusductEntity busduct,
        PositionValueObject currentPosition,
        PositionValueObject targetPosition,
        JoinerTypeEnum joinerType,
        bool preserveRoll)
    {
        // ダクトのSecondaryコネクタ情報を取得
        var ductSecondaryConnector = busduct.SecondaryConnector;
        // The duct's secondary direction is the reference normal. Its cross product with the plane
        // normal gives a second, perpendicular reference axis for the roll.
        var primaryNormal = ductSecondaryConnector.Direction;
        var primaryFromPlane = ductSecondaryConnector.Direction.CrossProduct(ductSecondaryConnector.PlaneNormal);
        
        // 継手配置位置から分割位置への方向ベクトル
        var directionTarget = currentPosition.DirectionTo(targetPosition);

        // 第1回転角を計算して適用（ダクト継手）
        var primaryRotation = JoinerRotationCalculationService.CalculatePrimaryRotation(
            primaryNormal,
            joiner.PrimaryConnector.Direction);

        // A null result skips the first rotation, and the joiner returned by the repository
        // replaces the current one.
        if (primaryRotation != null)
        {
            joiner = _joinerRepository.Rotate(joiner, primaryRotation);
        }

        // 第2回転角を計算して適用（方向継手）
        var secondaryConnector = joiner.SecondaryConnector;
        // This reads the joiner's secondary connector after the first rotation. Swapping the order
        // of the two rotations would change the result.
        var secondaryRotation = JoinerRotationCalculationService.CalculateSecondaryRotation(
            primaryNormal,
            primaryFromPlane,
            secondaryConnector.Direction,
            secondaryConnector.Direction.CrossProduct(secondaryConnector.PlaneNormal),
            directionTarget,
            joinerType,
            preserveRoll);
            
        // A null second rotation leaves the joiner as it was after the first step.
        if (secondaryRotation != null)
        {
            joiner = _joinerRepository.Rotate(joiner, secondaryRotation);
        }
        
        // The returned joiner may be a different instance from the argument, so the caller stores
        // it back.
        return joiner;
    }

}
