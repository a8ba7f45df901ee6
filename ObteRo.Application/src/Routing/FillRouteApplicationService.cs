/*
 * Fills the gap between two selected routing parts. ValidateComponentsMatch checks that their
 * model, wiring system, material, rated current and rated voltage agree. DetermineFillType asks
 * the domain service which fill shape the two selected connectors need. ExecuteFill turns that
 * shape into a list of path points and replays them through the shared coordination service: it
 * creates a first route toward the second point, then one further route per remaining point.
 * ConnectComponents then asks the same coordination service to link what it created and to join
 * the result to the end part.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;

namespace ObteRo.Application.Routing;

/// <summary>
/// FillRoute Application層サービス
/// </summary>
public class FillRouteApplicationService
{
    /// <summary>
    /// ExecuteFill and ConnectComponents both go through this single instance, and ExecuteFill
    /// resets and configures it on every fill that has work to do.
    /// </summary>
    private readonly RoutingCoordinationApplicationService _routingCoordinationService;
    private readonly IRoutingComponentRepository _routingComponentRepository;

    /// <summary>
    /// FillRouteApplicationServiceのコンストラクタ
    /// </summary>
    /// <param name="routingCoordinationService">ルーティング調整サービス</param>
    /// <param name="routingComponentRepository">構成部材リポジトリ</param>
    public FillRouteApplicationService(
        RoutingCoordinationApplicationService routingCoordinationService,
        IRoutingComponentRepository routingComponentRepository)
    {
        // Null dependencies fail here at construction rather than later, on the first fill.
        ArgumentNullException.ThrowIfNull(routingCoordinationService);
        ArgumentNullException.ThrowIfNull(routingComponentRepository);

        _routingCoordinationService = routingCoordinationService;
        _routingComponentRepository = routingComponentRepository;
    }

    /// <summary>
    /// 構成部材を選択
    /// </summary>
    /// <returns>選択された構成部材</returns>
    public IRoutingComponent SelectRoutingComponent()
    {
        // Passes straight through to the repository with no null or cancel handling of its own.
        return _routingComponentRepository.SelectRoutingComponent();
    }

    /// <summary>
    /// 構成部材の情報が一致しているか検証
    /// </summary>
    /// <param name="startComponent">起点構成部材</param>
    /// <param name="endComponent">終点構成部材</param>
    /// <returns>検証結果（IsValid: 成功/失敗, ErrorMessage: エラーメッセージ）</returns>
    public (bool IsValid, string? ErrorMessage) ValidateComponentsMatch(IRoutingComponent startComponent, IRoutingComponent endComponent)
    {
        ArgumentNullException.ThrowIfNull(startComponent);
        ArgumentNullException.ThrowIfNull(endComponent);

        // 型式を照合
        if (startComponent.Model != endComponent.Model)
        {
            // The checks run in a fixed order and return on the first mismatch, so when both model
            // and material differ, only the model message is reported.
            return (false, "起点と終点の型式が異なります。\n同じ型式（EBDまたはSST）を選択してください。");
        }

        // 配線方式を照合
        if (startComponent.WiringSystem != endComponent.WiringSystem)
        {
            return (false, "起点と終点の配線方式が異なります。\n同じ配線方式の部材を選択してください。");
        }

        // 材質を照合
        if (startComponent.Material != endComponent.Material)
        {
            return (false, "起点と終点の材質が異なります。\n同じ材質の部材を選択してください。");
        }

        // 定格電流を照合
        if (startComponent.RatedCurrent != endComponent.RatedCurrent)
        {
            return (false, "起点と終点の定格電流が異なります。\n同じ定格電流の部材を選択してください。");
        }

        // 定格電圧を照合
        if (startComponent.RatedVoltage != endComponent.RatedVoltage)
        {
            return (false, "起点と終点の定格電圧が異なります。\n同じ定格電圧の部材を選択してください。");
        }

        // A valid result always carries a null message, so callers can show the message only when
        // IsValid is false.
        return (true, null);
    }

    /// <summary>
    /// 補完タイプを判定
    /// </summary>
    /// <param name="startComponent">起点構成部材</param>
    /// <param name="endComponent">終点構成部材</param>
    /// <returns>補完タイプ</returns>
    public FillTypeEnum DetermineFillType(
        IRoutingComponent startComponent,
        IRoutingComponent endComponent)
    {
        ArgumentNullException.ThrowIfNull(startComponent);
        ArgumentNullException.ThrowIfNull(endComponent);

        // Only the two selected connectors decide the fill type here. The model, wiring and rating
        // checks are not repeated; they live in ValidateComponentsMatch.
        return FillRouteDomainService.DetermineFillType(
            startComponent.SelectedConnector,
            endComponent.SelectedConnector);
    }

    /// <summary>
    /// 補完を実行
    /// </summary>
    /// <param name="fillType">補完タイプ</param>
    /// <param name="startComponent">起点構成部材</param>
    /// <param name="endComponent">終点構成部材</param>
    /// <param name="isRouteAllocationEnabled">ルート配置の有効化フラグ</param>
    /// <returns>補完が成功した場合はtrue、補間部分がない場合はfalse</returns>
    public bool ExecuteFill(
        FillTypeEnum fillType,
        IRoutingComponent startComponent,
        IRoutingComponent endComponent,
        bool isRouteAllocationEnabled)
    {
        ArgumentNullException.ThrowIfNull(startComponent);
        ArgumentNullException.ThrowIfNull(endComponent);

        // 補完部分がない場合は何もしない（正常ケース）
        if (fillType == FillTypeEnum.None)
        {
            // Returns before Reset is called, so a None fill leaves the coordination service
            // exactly as it was.
            return false;
        }

        // ルーティングサービスを準備
        _routingCoordinationService.Reset();
        // The flag and the structural parameters are applied after Reset. Only the start part's
        // values are passed, and ExecuteFill does not compare them against the end part, so a
        // mismatch is caught only if ValidateComponentsMatch ran first.
        _routingCoordinationService.IsRouteAllocationEnabled = isRouteAllocationEnabled;

        // 型式、配線方式、材質、定格電流、定格電圧を適用
        _routingCoordinationService.SetStructuralParameters(
            startComponent.Model,
            startComponent.WiringSystem,
            startComponent.Material,
            startComponent.RatedCurrent,
            startComponent.RatedVoltage);

        // 補完パスの点を計算
        var startConnector = startComponent.SelectedConnector;
        var endConnector = endComponent.SelectedConnector;
        // A fill type with no case in CalculatePathPoints throws InvalidOperationException before
        // any route is created.
        var pathPoints = CalculatePathPoints(fillType, startConnector, endConnector);

        // 補完型のルート作成シーケンスを実行
        return CreateRouteAlongPath(pathPoints, startComponent);
    }

    /// <summary>
    /// 構成部材同士を接続
    /// </summary>
    /// <param name="endComponent">終点構成部材</param>
    public void ConnectComponents(IRoutingComponent endComponent)
    {
        // Created parts are linked to each other before the last created part is joined to the end
        // part.
        ArgumentNullException.ThrowIfNull(endComponent);

        // 作成された構成部材間を接続
        _routingCoordinationService.ConnectComponents();

        // 終点構成部材に接続
        _routingCoordinationService.ConnectToEndComponent(endComponent);
    }

    /// <summary>
    /// 指定されたパスに沿ってルート作成シーケンスを実行
    /// </summary>
    /// <param name="pathPoints">パスの点リスト</param>
    /// <param name="startComponent">起点構成部材</param>
    /// <returns>作成に成功した場合はtrue</returns>
    private bool CreateRouteAlongPath(IReadOnlyList<PositionValueObject> pathPoints, IRoutingComponent startComponent)
    {
        // A path needs at least a start and one more point, and fewer points count as nothing
        // created.
        if (pathPoints.Count < 2)
        {
            return false;
        }

        // All three first-route variants below start from this same connector.
        var startConnector = startComponent.SelectedConnector;

        // 選択された構成部材を登録
        _routingCoordinationService.RegisterSelectedComponent(startComponent);

        // 起点にジョイナーを挿入する部材は、ジョイナー付きのシーケンスで最初のパスを作成
        if (FillRouteDomainService.ShouldInsertStartJoiner(startComponent))
        {
            // Index 0 is the start connector position, so the first route runs to pathPoints[1].
            if (startComponent.ShouldTreatAsDuctStart() && startComponent is IDuctEntity duct)
            {
                // ダクト起点: CreateFirstRouteFromDuctStart
                if (!_routingCoordinationService.CreateFirstRouteFromDuctStart(startConnector, duct, pathPoints[1]))
                {
                    // A failed first route returns false at once, and this method does not remove
                    // anything already registered or created.
                    return false;
                }
            }
            else
            {
                // コネクタ構成部材起点（直接 or ガイドライン接続）: CreateFirstRouteFromConnectorComponentStartWithJoiner
                if (!_routingCoordinationService.CreateFirstRouteFromConnectorComponentStartWithJoiner(startConnector, pathPoints[1]))
                {
                    return false;
                }
            }
        }
        else
        {
            // 継手類的な動作タイプ: 初回は通常のパス生成を試行
            if (!_routingCoordinationService.CreateFirstRouteFromConnectorStart(startConnector, pathPoints[1]))
            {
                // Parts that need no start joiner use the plain first-route call, with the same
                // target point, pathPoints[1].
                return false;
            }
        }

        // 2点のみの場合、つまり初回の配置で終点に達した場合は終了。
        if (pathPoints.Count == 2)
        {
            // With points [start, end], the first route already reaches the end, so the loop below
            // is skipped.
            return true;
        }

        // 3点目以降の順序でパスを作成
        for (var i = 2; i < pathPoints.Count; i++)
        {
            // Each later point extends the route from where the previous call ended, in list
            // order. For example, with four points, indices 2 and 3 are added in two calls.
            if (!_routingCoordinationService.CreateNextRoute(pathPoints[i]))
            {
                // Stops at the first failure, so any points after the failing one are never used.
                return false;
            }
        }

        // Reaching here means the first route and every later point succeeded.
        return true;
    }

    /// <summary>
    /// 補完タイプに応じてパスの点リストを計算
    /// </summary>
    /// <param name="fillType">補完タイプ</param>
    /// <param name="startConnector">起点コネクタ</param>
    /// <param name="endConnector">終点コネクタ</param>
    /// <returns>パスの点リスト</returns>
    private static IReadOnlyList<PositionValueObject> CalculatePathPoints(
        FillTypeEnum fillType,
        ConnectorEntity startConnector,
        ConnectorEntity endConnector)
    {
        // Each supported fill type maps to one domain path calculation. None is filtered out
        // earlier by ExecuteFill, so it would land in the throw branch only if passed here
        // directly.
        return fillType switch
        {
            FillTypeEnum.NoBend =>
                FillRouteDomainService.CalculateNoBendPath(startConnector, endConnector),
            FillTypeEnum.OneBend =>
                FillRouteDomainService.CalculateOneBendPath(startConnector, endConnector),
            FillTypeEnum.TwoBendTwistless =>
                FillRouteDomainService.CalculateTwoBendTwistlessPath(startConnector, endConnector),
            FillTypeEnum.TwoBendTwisted =>
                FillRouteDomainService.CalculateTwoBendTwistedPath(startConnector, endConnector),
            _ => throw new InvalidOperationException($"サポートされていない補完タイプです: {fillType}")
        };
    }
}
