/*
 * Runs one interactive route-creation session from start to finish. It clears earlier session
 * state and guidelines, asks the user to pick a component, and builds the first guidelines. It
 * then loops: it asks the derived class for an end point, creates a route segment through the
 * coordination service, and rebuilds guidelines around the new start point. The loop ends when the
 * derived class returns no end point. The three caller-supplied getters are stored at the start of
 * Execute and re-read each time the matching property is accessed. Every exit path goes through
 * FinishSession, which connects any created components and clears the guidelines.
 */
using ObteRo.Application.UnitOfWork;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Guideline;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;

namespace ObteRo.Application.Routing;

/// <summary>
/// ルート作成共通フローのテンプレートベースクラス
/// ガイドライン作成ベースのルート作成と構成部材補完ベースのルート作成の共通処理を提供します
/// </summary>
public abstract class CreateRouteApplicationServiceBase
{
    /// <summary>
    /// Every change to the model in this class runs through this object as a named operation, and
    /// the catch blocks of Execute roll it back.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// May be null, because the constructor does not check it. Code reaches it only through
    /// GuidelinePreviewSettings, which throws when it is missing.
    /// </summary>
    private readonly IGuidelinePreviewPort _guidelinePreviewSettings;
    private readonly SelectRoutingComponentApplicationService _selectRoutingComponentService;
    /// <summary>
    /// These three getters stay null until Execute assigns them. Until then the properties below
    /// fall back to their defaults.
    /// </summary>
    private Func<bool> _getUseDirectEndPoint;
    private Func<double> _getRouteLengthMm;
    private Func<bool> _getIsRouteAllocationEnabled;

    /// <summary>
    /// 現在の接続元コネクタ
    /// </summary>
    public ConnectorEntity CurrentSourceConnector => RoutingCoordinationService.CurrentSourceConnector;

    /// <summary>
    /// 最後に作成されたダクト
    /// </summary>
    public RoutingBusductEntity LatestBusduct => RoutingCoordinationService.LatestBusduct;

    /// <summary>
    /// 作成されたダクトの一覧
    /// </summary>
    public IReadOnlyList<RoutingBusductEntity> CreatedBusducts => RoutingCoordinationService.CreatedBusducts;

    /// <summary>
    /// 選択された構成部材
    /// </summary>
    public IRoutingComponent SelectedComponent => RoutingCoordinationService.SelectedComponent;

    protected RoutingCoordinationApplicationService RoutingCoordinationService { get; }

    protected ICreateRouteGuidelinePort GuidelinePort { get; }

    /// <summary>
    /// Throws InvalidOperationException when the service was built without a preview port. Any
    /// derived hook that uses previews therefore needs a non-null port.
    /// </summary>
    protected IGuidelinePreviewPort GuidelinePreviewSettings =>
        _guidelinePreviewSettings ?? throw new InvalidOperationException("このルート作成サービスはプレビュー設定をサポートしていません。");

    /// <summary>
    /// Invokes the stored getter on every access, so the value reflects the caller's state at that
    /// moment. It is true before Execute has run.
    /// </summary>
    protected bool UseDirectEndPoint => _getUseDirectEndPoint?.Invoke() ?? true;

    /// <summary>
    /// Read on every access. It is 0 when no getter has been stored yet.
    /// </summary>
    protected double RouteLengthMm => _getRouteLengthMm?.Invoke() ?? 0d;

    /// <summary>
    /// Defaults to true when Execute has not yet stored a getter.
    /// </summary>
    protected bool IsRouteAllocationEnabled => _getIsRouteAllocationEnabled?.Invoke() ?? true;

    /// <summary>
    /// These are the guidelines offered to SelectEndPoint. They are replaced after the component is
    /// registered and after each successful segment, and emptied whenever guidelines are cleared.
    /// </summary>
    protected IReadOnlyList<GuidelineEntity> CurrentGuidelines { get; private set; } = [];

    /// <summary>
    /// CreateRouteApplicationServiceBaseのコンストラクタ
    /// </summary>
    /// <param name="unitOfWork">トランザクション管理</param>
    /// <param name="guidelinePort">ガイドライン作成ポート</param>
    /// <param name="guidelinePreviewSettings">ガイドラインプレビュー設定ポート</param>
    /// <param name="selectRoutingComponentService">構成部材選択サービス</param>
    /// <param name="routingService">ルート作成サービス</param>
    protected CreateRouteApplicationServiceBase(
        IUnitOfWork unitOfWork,
        ICreateRouteGuidelinePort guidelinePort,
        IGuidelinePreviewPort guidelinePreviewSettings,
        SelectRoutingComponentApplicationService selectRoutingComponentService,
        RoutingCoordinationApplicationService routingService)
    {
        // The preview port is left unchecked here on purpose, so it can be null; see
        // GuidelinePreviewSettings.
        ArgumentNullException.ThrowIfNull(unitOfWork);
        ArgumentNullException.ThrowIfNull(guidelinePort);
        ArgumentNullException.ThrowIfNull(selectRoutingComponentService);
        ArgumentNullException.ThrowIfNull(routingService);

        _unitOfWork = unitOfWork;
        GuidelinePort = guidelinePort;
        _guidelinePreviewSettings = guidelinePreviewSettings;
        _selectRoutingComponentService = selectRoutingComponentService;
        RoutingCoordinationService = routingService;
    }

    /// <summary>
    /// 共通の処理フロー（テンプレートメソッド）
    /// </summary>
    /// <param name="getUseDirectEndPoint">端部算出方法の取得</param>
    /// <param name="getRouteLengthMm">配線長さ(mm)の取得</param>
    /// <param name="getIsRouteAllocationEnabled">ルート配置の有効化フラグの取得</param>
    /// <exception cref="RouteCreationException">
    /// ルート作成処理でエラーが発生した場合に発生します。
    /// </exception>
    public void Execute(Func<bool> getUseDirectEndPoint, Func<double> getRouteLengthMm, Func<bool> getIsRouteAllocationEnabled)
    {
        // These checks run before the try block, so a null getter throws ArgumentNullException
        // without resetting state, rolling back or calling FinishSession.
        ArgumentNullException.ThrowIfNull(getUseDirectEndPoint);
        ArgumentNullException.ThrowIfNull(getRouteLengthMm);
        ArgumentNullException.ThrowIfNull(getIsRouteAllocationEnabled);

        try
        {
            // 取得方針を設定
            _getUseDirectEndPoint = getUseDirectEndPoint;
            // The getters are stored in fields rather than evaluated once, so later reads of
            // RouteLengthMm and the other properties see values the caller changes during the
            // session.
            _getRouteLengthMm = getRouteLengthMm;
            _getIsRouteAllocationEnabled = getIsRouteAllocationEnabled;

            // 1. 前回のセッションの状態をクリアします。
            RoutingCoordinationService.Reset();

            // 2. 既存のガイドラインをクリアします。
            ClearGuidelinesWithTransaction();

            // 3. ユーザーにワイヤー設定部材を選択させる
            var component = _selectRoutingComponentService.SelectRoutingComponent();
            // A null pick means no component was chosen. Guidelines are cleared again and the
            // method returns without entering the loop or connecting anything.
            if (component == null)
            {
                ClearGuidelinesWithTransaction();
                return;
            }

            // 4. 選択後に派生クラスで部材に応じたプレビュー設定を実施
            OnComponentSelected(component);

            // 5. 選択された構成部材を登録し、ガイドラインを作成
            _unitOfWork.Execute("InitializeRoute", () =>
            {
                // CreateRoute throws when the coordination service has no selected component or
                // source connector, so this registration must finish before the loop starts.
                // Registration and guideline creation share one named operation.
                RoutingCoordinationService.RegisterSelectedComponent(component);
                CurrentGuidelines = CreateGuidelinesForComponent(component);
            });

            // 6. ループしてルートを作成
            while (true)
            {
                // ルート配置の有効化フラグを設定
                RoutingCoordinationService.IsRouteAllocationEnabled = IsRouteAllocationEnabled;

                // The allocation flag is assigned again after the pick and before CreateRoute. The
                // getter can change while the user is selecting, and the service must get the
                // current value.
                var endPointSelection = SelectEndPoint();
                // A null selection is the normal way to end the session. It is not an error, and
                // created components are still connected by FinishSession.
                if (endPointSelection == null)
                {
                    FinishSession();
                    return;
                }

                // The position is taken before CreateRoute and handed to OnBeforeGuidelinesUpdated
                // once the segment succeeds.
                var actualEndPoint = endPointSelection.Position;

                // ルート作成前にサービスのフラグを設定
                RoutingCoordinationService.IsRouteAllocationEnabled = IsRouteAllocationEnabled;
                // When this returns false the guidelines stay as they were, and the next pass
                // offers the same guidelines again.
                var success = CreateRoute(endPointSelection);

                // ルート作成が成功した場合のみガイドラインを更新
                if (success)
                {
                    // The hook runs first so derived classes can update previews. The old
                    // guidelines are then cleared, and an orthogonal set is built at
                    // GetCurrentStartPoint, which follows the current source connector to the end
                    // of the route.
                    _unitOfWork.Execute("UpdateGuidelines", () =>
                    {
                        OnBeforeGuidelinesUpdated(actualEndPoint);
                        GuidelinePort.ClearAll();
                        CurrentGuidelines = GuidelinePort.CreateOrthogonalGuidelines(GetCurrentStartPoint());
                    });
                }
            }
        }
        catch (RouteCreationException)
        {
            // A RouteCreationException finishes the session without a rollback and is rethrown to
            // the caller.
            FinishSession();
            throw;
        }
        catch (OperationCanceledException)
        {
            // ユーザーが選択をキャンセルした場合
            _unitOfWork.Rollback();
            // FinishSession runs after the rollback. It still connects components when the
            // coordination service reports created routes or connector components. Cancellation is
            // swallowed, so Execute returns normally.
            FinishSession();
            // キャンセルの場合は例外を投げずに正常終了
        }
        catch (Exception)
        {
            // その他のエラーが発生した場合
            _unitOfWork.Rollback();
            // Any other exception is rolled back, the session is finished, and the original
            // exception is rethrown.
            FinishSession();
            // 予期しないエラーの場合は例外を再スロー
            throw;
        }
    }

    #region Protected Methods

    /// <summary>
    /// ルートの終点を選択します。
    /// 各派生クラスで異なる取得方式を定義します。
    /// </summary>
    protected abstract EndPointSelectionValueObject SelectEndPoint();

    /// <summary>
    /// 現在の開始地点を取得します。
    /// </summary>
    protected PositionValueObject GetCurrentStartPoint()
    {
        var connector = RoutingCoordinationService.CurrentSourceConnector;
        // When no source connector is set, the first entry of the coordination service's
        // ConnectionPoints is used as the start point instead.
        return connector?.Origin ?? RoutingCoordinationService.ConnectionPoints[0];
    }

    /// <summary>
    /// 現在の接続元コネクタを取得
    /// </summary>
    protected ConnectorEntity GetCurrentConnector()
    {
        // Throws rather than returning null, so hooks that call this can rely on a connector.
        return RoutingCoordinationService.CurrentSourceConnector
            ?? throw new InvalidOperationException("接続元コネクタが見つかりません。先に構成部材を選択してください。");
    }

    /// <summary>
    /// 現在の構成部材を取得
    /// </summary>
    protected IRoutingComponent GetCurrentComponent()
    {
        return RoutingCoordinationService.CurrentComponent
            ?? throw new InvalidOperationException("構成部材が見つかりません。先に構成部材を選択してください。");
    }

    /// <summary>
    /// 構成部材選択後に派生クラスが独自処理を挿入するためのフック
    /// </summary>
    protected virtual void OnComponentSelected(IRoutingComponent component)
    {
        // The base hook only rejects null. Derived classes override it to configure previews for
        // the chosen component.
        ArgumentNullException.ThrowIfNull(component);
    }

    /// <summary>
    /// ガイドライン更新前に派生クラスがプレビュー値を更新するためのフック
    /// </summary>
    protected virtual void OnBeforeGuidelinesUpdated(PositionValueObject actualEndPoint)
    {
        // The base hook only rejects null.
        ArgumentNullException.ThrowIfNull(actualEndPoint);
    }

    /// <summary>
    /// ガイドライン削除前に派生クラスがプレビュー値をリセットするためのフック
    /// </summary>
    protected virtual void OnBeforeGuidelinesCleared()
    {
    }

    /// <summary>
    /// 指定した構成部材に対してガイドラインを作成します。
    /// </summary>
    /// <param name="component">ガイドラインを作成する構成部材</param>
    /// <returns>作成されたガイドライン</returns>
    private IReadOnlyList<GuidelineEntity> CreateGuidelinesForComponent(IRoutingComponent component)
    {
        ArgumentNullException.ThrowIfNull(component);

        // Components that need orthogonal guidelines get the set built at their selected
        // connector's origin. Any other component gets a single normal-direction guideline,
        // wrapped in a one-element list so both branches return the same type.
        if (component.RequiresOrthogonalGuidelines())
        {
            // ダクトコネクタは直交3本線ガイドライン
            return GuidelinePort.CreateOrthogonalGuidelines(component.SelectedConnector.Origin);
        }

        // 継手類・ラック類・塗装コネクタ類は従来通りの法線方向單方向ガイドライン（安全なフォールバック）
        return [GuidelinePort.CreateNormalGuideline(
            component.SelectedConnector.Origin,
            component.SelectedConnector.Direction)];
    }

    /// <summary>
    /// ルート作成実行
    /// </summary>
    /// <returns>ルート作成が成功した場合はtrue、キャンセルされた場合はfalse</returns>
    private bool CreateRoute(EndPointSelectionValueObject endPointSelection)
    {
        var endPoint = endPointSelection.Position;
        var knownDirection = endPointSelection.KnownDirection;

        // The route choice and the segment creation run together as one named operation, and the
        // service call's bool result passes straight back to Execute.
        return _unitOfWork.Execute("CreateRoute", () =>
        {
            // Both lookups throw InvalidOperationException inside the operation, and the generic
            // catch in Execute then rolls back.
            var component = RoutingCoordinationService.SelectedComponent
                ?? throw new InvalidOperationException("構成部材が選択されていません。");
            var sourceConnector = RoutingCoordinationService.CurrentSourceConnector
                ?? throw new InvalidOperationException("接続元コネクタが見つかりません。");

            // 1. 初回処理判定と接続部材判定
            if (component.RequiresJoinerFirst())
            {
                // 構成部材は接続部材（ダクトまたはコネクタ構成部材）
                if (RoutingCoordinationService.RouteComponents.Count <= 1)
                {
                    // 初回のため、ジョイナーシーケンスを作成してから最初の部材
                    if (component.ShouldTreatAsDuctStart())
                    {
                        // For joiner-first components, a RouteComponents count of 0 or 1 counts as
                        // the first route and a count of 2 or more goes to CreateNextRoute. A
                        // duct-start component that is not an IDuctEntity falls through to the
                        // connector-component start. For other components the first route depends
                        // on CreatedRouteCount being 0.
                        if (component is IDuctEntity duct)
                        {
                            // ダクト起点: CreateFirstRouteFromDuctStart
                            return RoutingCoordinationService.CreateFirstRouteFromDuctStart(sourceConnector, duct, endPoint, knownDirection);
                        }
                    }

                    // コネクタ構成部材起点（直接 or ガイドライン接続）: CreateFirstRouteFromConnectorComponentStartWithJoiner
                    return RoutingCoordinationService.CreateFirstRouteFromConnectorComponentStartWithJoiner(sourceConnector, endPoint, knownDirection);
                }
                else
                {
                    // 2回目以降: ジョイナーを先に配置してから構成部材を配置
                    return RoutingCoordinationService.CreateNextRoute(endPoint, knownDirection);
                }
            }
            else
            {
                // 構成部材は構造物
                if (RoutingCoordinationService.CreatedRouteCount == 0)
                {
                    // 初回のため、接続元コネクタから起動
                    return RoutingCoordinationService.CreateFirstRouteFromConnectorStart(sourceConnector, endPoint, knownDirection);
                }
                else
                {
                    // 2回目以降: CreateNext（ジョイナー配置）
                    return RoutingCoordinationService.CreateNextRoute(endPoint, knownDirection);
                }
            }
        });
    }

    /// <summary>
    /// ルート作成セッションを終了します（ガイドライン削除）
    /// </summary>
    private void FinishSession()
    {
        // 接続情報を一括設定
        if (RoutingCoordinationService.CreatedRouteCount >= 1 || RoutingCoordinationService.CreatedConnectorComponents.Count >= 1)
        {
            // This step is skipped when the session ends with no routes and no connector
            // components created, for example after cancelling the first end-point pick.
            _unitOfWork.Execute("ConnectComponents", RoutingCoordinationService.ConnectComponents);
        }

        // Guidelines are cleared on every exit that reaches FinishSession, including after a
        // rollback.
        ClearGuidelinesWithTransaction();
    }

    /// <summary>
    /// ガイドラインを削除
    /// </summary>
    private void ClearGuidelinesWithTransaction()
    {
        // The hook runs before ClearAll in the same operation, so derived classes can reset
        // previews alongside removing guidelines.
        _unitOfWork.Execute("ClearGuidelines", () =>
        {
            OnBeforeGuidelinesCleared();
            GuidelinePort.ClearAll();
        });
        // The local list is emptied after the operation, so SelectEndPoint never sees guidelines
        // that were removed from the model.
        CurrentGuidelines = [];
    }

    #endregion
}
