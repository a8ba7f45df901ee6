/*
 * Sets up the add-in when Revit starts and tears it down when Revit closes. On startup it clears
 * the in-memory auth session, registers the route dockable pane, and makes sure a WPF Application
 * exists so the pane manager can be shared through its resources. It then hooks the first view
 * activation to hide that pane and builds the ribbon tab, panels and buttons. The ribbon's login,
 * logout and rank-gated buttons are handed to RibbonAuthStateController, which switches them
 * between logged-in and logged-out states. On shutdown it flushes the session log, signs out with
 * a time limit, and removes the shared resource.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using ObteRo.DockablePanes;
using System.Reflection;
using System.Windows.Media.Imaging;
using ObteRo.Commands;
using ObteRo.Utils;
using ObteRo.Extensions;
using System.Windows;
using ObteRo.Infrastructure.Auth;
using ObteRo.Domain.Auth;
using ObteRo.Application.Auth;
using ObteRo.Application.Logging;
using ObteRo.Infrastructure.Logging;
using ObteRo.Domain.Logging;

namespace ObteRo
{
    // リボン作成
    public class AddinInitializer : IExternalApplication
    {
        /// <summary>
        /// Created in OnStartup and published as the "RoutePaneManager" application resource so
        /// other code can reach it; the same key is removed in OnShutdown.
        /// </summary>
        private RoutePaneManager? _routePaneMgr;
        /// <summary>
        /// Kept so OnViewActivated can look up the dockable pane by RoutePaneManager.RoutePaneId;
        /// it stays null until OnStartup runs, which the handler's null-conditional call allows
        /// for.
        /// </summary>
        private UIControlledApplication? _uiControlledApp;
        // ドック初期 Hide 用
        private bool _initialPaneHidden;

        public Result OnStartup(UIControlledApplication application)
        {
            // アドイン起動時にセッションを破棄してクリーンな状態から始める
            new InMemoryAuthenticationSessionRepository().Clear();

            // The pane is registered during startup, so the later Hide in OnViewActivated has a
            // registered pane to find.
            _routePaneMgr = new RoutePaneManager();
            _routePaneMgr.Register(application);

            // Only one WPF Application can exist per AppDomain, so an existing one is reused and a
            // new one is made only when none is present; constructing it sets Application.Current,
            // which the line below relies on.
            if (System.Windows.Application.Current == null)
            {
                // 新しいアプリケーションインスタンスを作成
                var app = new System.Windows.Application();
                // With OnExplicitShutdown, the WPF application does not shut itself down when its
                // windows close; it ends only when Shutdown is called explicitly.
                app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            }
            // The indexer adds the key or overwrites it, so running startup a second time replaces
            // the entry rather than throwing.
            System.Windows.Application.Current.Resources["RoutePaneManager"]
                = _routePaneMgr;

            _uiControlledApp = application;
            // Resetting the flag means the first ViewActivated after this startup hides the pane
            // once.
            _initialPaneHidden = false;

            // Subscribed here and removed in OnShutdown, so the handler can no longer fire after
            // the add-in unloads.
            application.ViewActivated += OnViewActivated;

            //リボン作成
            BuildRibbon(application);

            // Startup always reports success; failures inside BuildRibbon or pane registration
            // surface as exceptions instead.
            return Result.Succeeded;
        }

        /// 最初の ViewActivated で Hide
        private void OnViewActivated(object? sender, ViewActivatedEventArgs e)
        {
            // The flag is set before the try block, so the hide is attempted only once even if the
            // lookup or Hide throws; later view activations return here at once.
            if (_initialPaneHidden) return;
            _initialPaneHidden = true;

            // Any exception from the pane lookup or Hide is swallowed, so a failure leaves the
            // pane visible without interrupting view activation.
            try
            {
                // The null-conditional yields null when startup has not stored the application,
                // and the following check then skips the hide.
                var pane = _uiControlledApp?.GetDockablePane(RoutePaneManager.RoutePaneId);
                if (pane == null)
                    return;

                pane.Hide(); // 初期状態は非表示
            }
            catch { }
        }

        // アドイン終了時
        public Result OnShutdown(UIControlledApplication application)
        {
            // Unsubscribing first stops the one-shot hide handler from running while the rest of
            // shutdown proceeds.
            application.ViewActivated -= OnViewActivated;
            // The log flush waits up to 3 seconds and the sign-out up to 5, so these two steps
            // hold up shutdown for at most about 8 seconds in total.
            FlushSessionLog(application);
            SignOutOnShutdown();
            // リソース解除
            if (System.Windows.Application.Current != null)
            {
                try
                {
                    // Removes the entry added in OnStartup; removing a key that is not present
                    // does nothing.
                    System.Windows.Application.Current.Resources.Remove("RoutePaneManager");
                }
                catch (Exception ex)
                {
                    // Any failure while removing the resource is shown to the user, but shutdown
                    // still reports success.
                    TaskDialog.Show("エラー", ex.ToString());
                }
            }
            // Shutdown reports success even when logging, sign-out or resource removal failed.
            return Result.Succeeded;
        }

        /// <summary>
        /// アドインアンロード時に認証セッションを破棄し、リボン状態も未ログインへ戻す。
        /// </summary>
        private static void SignOutOnShutdown()
        {
            // Sign-out runs on a thread-pool task and is waited on for 5 seconds; if it takes
            // longer, Wait returns false and the task is left running. A faulted task makes Wait
            // throw, and the empty catch absorbs that.
            try
            {
                // Builds a fresh service from a new gateway and a new session repository, using
                // the same repository type that OnStartup clears.
                var authService = new UserAuthenticationApplicationService(
                    new MsalUserAuthenticationGateway(),
                    new InMemoryAuthenticationSessionRepository());

                // Task.Run unwraps the Task returned by SignOutAsync, so Wait follows the whole
                // asynchronous sign-out, not only its start.
                System.Threading.Tasks.Task.Run(() => authService.SignOutAsync())
                    .Wait(TimeSpan.FromSeconds(5));
            }
            catch { }
            finally
            {
                // In the finally block, so the ribbon is switched to its logged-out state whether
                // sign-out succeeded, failed or timed out.
                RibbonAuthStateController.ApplyLoggedOutState();
            }
        }

        /// <summary>
        /// アドイン終了時にセッションログを書き出す。
        /// </summary>
        private void FlushSessionLog(UIControlledApplication application)
        {
            // The repository and both services are built here and used only within this shutdown
            // step.
            var logRepository = new InMemorySessionLogRepository();
            var sessionLogService = new SessionLogApplicationService(logRepository, new UsageLogApplicationService(new UsageLogGateway()));
            // The context carries Revit's version number and the user name; when
            // Utils.RevitApi.Uiapp is null, the user name is an empty string.
            CommonLogContextValueObject context = CommonLogContextFactory.Create(application.ControlledApplication.VersionNumber, Utils.RevitApi.Uiapp?.Application.Username ?? string.Empty);
            // The shutdown record is added before the flush below, so it is part of what
            // FlushAsync writes out.
            RecordShutdownInfo(sessionLogService, context);
            _ = logRepository.GetAll();
            try
            {
                // The flush is limited to 3 seconds; a timeout leaves it running in the
                // background, and a fault is swallowed by the empty catch.
                System.Threading.Tasks.Task.Run(sessionLogService.FlushAsync).Wait(TimeSpan.FromSeconds(3));
            }
            catch { }
        }

        /// <summary>
        /// シャットダウン時の情報をセッションログに記録。
        /// </summary>
        private void RecordShutdownInfo(SessionLogApplicationService sessionLogService, CommonLogContextValueObject context)
        {
            // 全セッションをシャットダウンメッセージに含めて追加
            string allSessions = string.Join(", ", LoginLogSessionHolder.GetAllIssuedSessionIds());
            // The issued session IDs are joined with ", ". For example, IDs a and b produce
            // "シャットダウン 全セッションID=[a, b]", and no IDs produce empty brackets.
            string shutdownMessage = $"シャットダウン 全セッションID=[{allSessions}]";
            // The entry is tagged with the session ID from GetOrCreate, which may differ from the
            // IDs listed in the message.
            sessionLogService.RecordInfo(context, shutdownMessage, LoginLogSessionHolder.GetOrCreate());
        }

        /// <summary>
        /// リボンタブ・パネル・ボタンの作成。
        /// </summary>
        private void BuildRibbon(UIControlledApplication application)
        {
            // The tab name is shared by every CreateRibbonPanel call below, so all five panels
            // land on the same tab.
            const string tabName = "BUS DRAFT BIM";
            const string accountPanelName = "オプション";
            const string routePanelName = "ルート作成";
            const string routeEditPanelName = "ルート編集";
            const string routeManagePanelName = "ルート管理";
            const string assistPanelName = "補助コマンド";
            // Passed as the assembly-path argument of the AddPushButton extension calls that take
            // one.
            const string assemblyPath = null;

            // タブ作成
            try { application.CreateRibbonTab(tabName); } catch { }

            // パネル作成
            var accountPanel     = application.CreateRibbonPanel(tabName, accountPanelName);
            // Panels appear on the tab in the order they are created here: options, route
            // creation, route editing, route management, helper commands.
            RibbonPanel routePanel       = application.CreateRibbonPanel(tabName, routePanelName);
            RibbonPanel editPanel        = application.CreateRibbonPanel(tabName, routeEditPanelName);
            RibbonPanel routeManagePanel = application.CreateRibbonPanel(tabName, routeManagePanelName);
            RibbonPanel subCommandPanel  = application.CreateRibbonPanel(tabName, assistPanelName);

            // ===== アカウントパネル =====
            string dllPath = Assembly.GetExecutingAssembly().Location;

            // PushButtonData names the DLL and the command's full type name; Revit loads that
            // class from this assembly when the button is clicked. The button names such as
            // "LoginBtn" must be unique within the panel.
            var loginButtonData = new PushButtonData("LoginBtn", "ログイン", dllPath, typeof(UserAuthenticationCommand).FullName)
            {
                ToolTip = "Webブラウザーを開いてログインします。",
                LargeImage = LoadIcon("pack://application:,,,/QUAREFEN-ValmeLix;component/Resources/Icons/login.png")
            }.WithHelpUrl();

            var logoutButtonData = new PushButtonData("LogoutBtn", "ログアウト", dllPath, typeof(UserLogoutCommand).FullName)
            {
                ToolTip = "現在のアカウントからログアウトします。",
                LargeImage = LoadIcon("pack://application:,,,/QUAREFEN-ValmeLix;component/Resources/Icons/logout.png")
            }.WithHelpUrl();

            // The `as` casts yield null if AddItem returns some other item type; the login and
            // logout buttons are wired to the auth controller only when both casts succeed.
            PushButton? loginButton = accountPanel.AddItem(loginButtonData) as PushButton;
            PushButton? logoutButton = accountPanel.AddItem(logoutButtonData) as PushButton;

            // ヘルププルダウン
            var helpIcon = new BitmapImage(new Uri("pack://application:,,,/QUAREFEN-ValmeLix;component/Resources/Icons/ver.png", UriKind.Absolute));
            // The pulldown gets its own icon and tooltip, while its child buttons added below show
            // only text and tooltip.
            var helpPulldownData = new PulldownButtonData("HelpPulldown", "ヘルプ")
            {
                LargeImage = helpIcon,
                ToolTip = "バージョン確認/利用規約"
            }.WithHelpUrl();

            // Child buttons can only be added once the pulldown is on the panel, so this AddItem
            // must come before the AddPushButton calls.
            var helpPulldown = accountPanel.AddItem(helpPulldownData) as PulldownButton;

            var checkVersionData = new PushButtonData("CheckVersionBtn", "バージョン確認", dllPath, typeof(VersionCheckCommand).FullName)
            {
                ToolTip = "アドインバージョンを表示します。"
            }.WithHelpUrl();

            var openTermsOfUseData = new PushButtonData("TermsOfUseBtn", "利用規約", dllPath, typeof(TermsOfUseCommand).FullName)
            {
                ToolTip = "利用規約を表示します。"
            }.WithHelpUrl();

            var openPrivacyPolicyData = new PushButtonData("OpenPrivacyPolicyBtn", "プライバシーポリシー", dllPath, typeof(OpenPrivacyPolicyCommand).FullName)
            {
                ToolTip = "プライバシーポリシーを表示します。"
            }.WithHelpUrl();

            var openVideoManualData = new PushButtonData("OpenVideoManualBtn", "動画マニュアル", dllPath, typeof(OpenVideoManualCommand).FullName)
            {
                ToolTip = "動画マニュアルを表示します。"
            }.WithHelpUrl();

            // Each of the null-conditional calls below skips the child silently if the pulldown
            // cast failed, and the children appear in the order they are added.
            helpPulldown?.AddPushButton(checkVersionData);
            helpPulldown?.AddPushButton(openTermsOfUseData);
            helpPulldown?.AddPushButton(openPrivacyPolicyData);
            helpPulldown?.AddPushButton(openVideoManualData);

            // ボタン追加
            routePanel.AddPushButton<InsertImageEndPartsCommand>(
                "InsertImageEndPartsBtn", "端部パーツ挿入", "パネルアイコンから選択した部材を挿入します。",
                "b313", assemblyPath, "対象ファミリがプロジェクトにロードされていない場合は実行できません。");

            // Loaded straight from the pack URI rather than through LoadIcon, so this image is
            // neither cached on load nor frozen.
            var icon = new BitmapImage(new Uri("pack://application:,,,/QUAREFEN-ValmeLix;component/Resources/Icons/b5.png", UriKind.Absolute));
            var createRoutePulldownData = new PulldownButtonData("CreateRouteV2Pulldown", "ルート作成")
            {
                LargeImage = icon,
                ToolTip = "ルート作成モードを選択します。(ガイドライン / 参照面 / パス参照）"
            };

            // This pulldown holds the three route-creation modes, guideline, reference plane and
            // path reference, each backed by a different command class.
            var createRoutePulldown = routePanel.AddItem(createRoutePulldownData) as PulldownButton;

            // The string passed to WithHelpUrl carries extra guidance for this button, unlike the
            // calls that take no argument.
            var createRouteGuidelineData = new PushButtonData("CreateRouteV2GuidelineBtn", "ガイドライン", dllPath, typeof(BusDuctRouteCreatorV2GuideLineCommand).FullName)
            {
                ToolTip = "ガイドライン上にルートを作成します。"
            }.WithHelpUrl("「割り付けあり」チェックボックスをオンにすると定尺分割されたルートが作成されます。");
            var createRouteSurfaceData = new PushButtonData("CreateRouteV2RefPlaneBtn", "参照面", dllPath, typeof(BusDuctRouteCreatorV2SurfaceCommand).FullName)
            {
                ToolTip = "選択した参照面を基準にルートを作成します。"
            }.WithHelpUrl("「割り付けあり」チェックボックスをオンにすると定尺分割されたルートが作成されます。");

            var createRouteRefPassData = new PushButtonData("CreateRouteRefPassBtn", "パス参照", dllPath, typeof(BusductRouteLayoutV2Command).FullName)
            {
                ToolTip = "電気回路パスに沿ってルートを作成します。"
            }.WithHelpUrl("「割り付けあり」チェックボックスをオンにすると定尺分割されたルートが作成されます。\nあらかじめ電気回路の回路パスを設定してください。");

            // The pulldown lists its modes in the order they are added here.
            createRoutePulldown?.AddPushButton(createRouteGuidelineData);
            createRoutePulldown?.AddPushButton(createRouteSurfaceData);
            createRoutePulldown?.AddPushButton(createRouteRefPassData);

            // Each AddPushButton extension call takes a type argument for the command plus a
            // button name, label, tooltip and an icon key such as "b13".
            routePanel.AddPushButton<FillRouteV2Command>(
                "FillRouteBtn", "ルート補完", "選択した2ファミリ間の最短経路を作成します。", "b13");
            routePanel.AddPushButton<JointRouteV2Command>(
                "JointRouteBtn", "ルート結合", "接続部を削除し、ルートを結合します。", "b15");
            routePanel.AddPushButton<SplitRouteV2Command>(
                "SplitRouteBtn", "ルート割付", "直線部分を設定値で割り付けします。", "b16",
                tooltipContext: "設定値はカンマで区切ることで複数設定することができます。\n「連続して割り付け」のチェックボックスをオンにすると、選択した直線全てを割り付けします。");
            // The real command button and the placeholder below share the label "オートモデリング"; they
            // are registered together with the auth controller as a gated pair.
            var epsAutoModelingBtn = routePanel.AddPushButton<EPSAutoModelingCommand>(
                "EPSAutoModelingBtn", "オートモデリング", "EPSオートモデリングを実行します。", "b319");
            var epsAutoModelingPlaceholderBtn = routePanel.AddPushButton<UnderDevelopmentCommand>(
                "EPSAutoModelingPlaceholderBtn", "オートモデリング", "この機能は現在開発中です。", "b319_Inactive");
            // Each pair handed to RegisterRankGatedButtons puts the working button first and its
            // UnderDevelopmentCommand placeholder second.
            RibbonAuthStateController.RegisterRankGatedButtons(epsAutoModelingBtn, epsAutoModelingPlaceholderBtn);

            var moveRouteIcon = new BitmapImage(new Uri("pack://application:,,,/QUAREFEN-ValmeLix;component/Resources/Icons/b7.png", UriKind.Absolute));
            // Groups the four route-move modes: guideline, reference plane, drag amount, and the
            // HD chain drag.
            var stretchRoutePulldownData = new PulldownButtonData("StretchRouteV2Pulldown", "ルート移動")
            {
                LargeImage = moveRouteIcon,
                ToolTip = "移動モードを選択します。（ガイドライン / 参照面）"
            };
            var stretchRoutePulldown = editPanel.AddItem(stretchRoutePulldownData) as PulldownButton;

            var stretchRouteGuidelineData = new PushButtonData("StretchRouteV2GuidelineBtn", "ガイドライン", dllPath, typeof(BusDuctRouteStretchV2GuidelineCommand).FullName)
            {
                ToolTip = "ルートをガイドラインの方向に移動します。"
            }.WithHelpUrl();
            var stretchRouteRefPlaneData = new PushButtonData("StretchRouteV2RefPlaneBtn", "参照面", dllPath, typeof(BusDuctRouteStretchV2SurfaceCommand).FullName)
            {
                ToolTip = "選択した参照面を基準にルートを移動します。"
            }.WithHelpUrl();
            var stretchRouteObjectData = new PushButtonData("StretchRouteV2ObjectBtn", "ドラッグ指定", dllPath, typeof(BusDuctRouteStretchV2ObjectCommand).FullName)
            {
                ToolTip = "操作点のドラッグ量でルートを移動します。"
            }.WithHelpUrl();
            var stretchRouteObjectHdChainData = new PushButtonData("StretchRouteV2ObjectHdChainBtn", "ドラッグストレッチV2", dllPath, typeof(BusDuctRouteStretchV2ObjectHdChainCommand).FullName)
            {
                ToolTip = "HD を起点に PJ/HD 連続区間を自動選択し、ドラッグ量でルートを移動します。"
            }.WithHelpUrl();

            stretchRoutePulldown?.AddPushButton(stretchRouteGuidelineData);
            stretchRoutePulldown?.AddPushButton(stretchRouteRefPlaneData);
            stretchRoutePulldown?.AddPushButton(stretchRouteObjectData);
            stretchRoutePulldown?.AddPushButton(stretchRouteObjectHdChainData);

            // Placeholder counterpart to the move pulldown, using the same label and an inactive
            // icon key.
            var stretchRoutePlaceholderBtn = editPanel.AddPushButton<UnderDevelopmentCommand>(
                "StretchRouteV2PlaceholderBtn", "ルート移動", "この機能は現在開発中です。", "b7_Inactive");
            // Registration is skipped when the pulldown cast failed, so the placeholder then stays
            // ungated.
            if (stretchRoutePulldown != null)
                RibbonAuthStateController.RegisterRankGatedButtons(stretchRoutePulldown, stretchRoutePlaceholderBtn);

            var connectBdBtnData = new PushButtonData("BdConnectBtn", "接続", dllPath, typeof(RouteConnectCommand).FullName)
            {
                ToolTip = "選択した2つのファミリを接続します。",
                LargeImage = LoadIcon("pack://application:,,,/QUAREFEN-ValmeLix;component/Resources/Icons/b310.png")
            }.WithHelpUrl();

            var disconnectBdBtnData = new PushButtonData("BdUnConnectBtn", "接続解除", dllPath, typeof(RouteDisconnectCommand).FullName)
            {
                ToolTip = "選択したファミリの接続を解除します。",
                LargeImage = LoadIcon("pack://application:,,,/QUAREFEN-ValmeLix;component/Resources/Icons/b318.png")
            }.WithHelpUrl();

            // The split button holds the connect and disconnect commands as its two items.
            var connectDisconnectBdDataSplit = new SplitButtonData("BdConnectSplit", "接続＆解除");
            var connectDisconnectBdSplit = editPanel.AddItem(connectDisconnectBdDataSplit) as SplitButton;

            connectDisconnectBdSplit?.AddPushButton(connectBdBtnData);
            connectDisconnectBdSplit?.AddPushButton(disconnectBdBtnData);

            editPanel.AddPushButton<PBConnectCommand>(
                "PBConnectBtn", "分岐ボックス", "プラグインジョイナに分岐ボックスを接続します。", "b801", assemblyPath,
                "本体と同じ型式の分岐ボックスを選択してください。");
            editPanel.AddPushButton<InsertImageUnitCommand>(
                "InsertImageUnitBtn", "ユニット挿入", "パネルアイコンから選択した部材をルート上に挿入します。", "b802", assemblyPath,
                "対象ファミリがプロジェクトにロードされていない場合は実行できません。");

            // Voltage drop, seismic check and phase sequence each follow the same pattern: a real
            // button, a placeholder with the same label, then registration as a gated pair.
            var voltageDropCalcBtn = routeManagePanel.AddPushButton<VoltageDropCalculationCommand>(
                "VoltageDropCalculationBtn", "電圧降下計算", "両端に端部ファミリがある系統の電圧降下を計算します。\n端部ファミリは「端部パーツ挿入」から配置できます。", "b502");
            var voltageDropCalcPlaceholderBtn = routeManagePanel.AddPushButton<UnderDevelopmentCommand>(
                "VoltageDropCalculationPlaceholderBtn", "電圧降下計算", "この機能は現在開発中です。", "b502_Inactive");
            RibbonAuthStateController.RegisterRankGatedButtons(voltageDropCalcBtn, voltageDropCalcPlaceholderBtn);

            var seismicCheckBtn = routeManagePanel.AddPushButton<SeismicCheckCommand>(
                "SeismicCheckBtn", "耐震検討", "指定したバスダクト系統の耐震性を検討します。", "b420");
            var seismicCheckPlaceholderBtn = routeManagePanel.AddPushButton<UnderDevelopmentCommand>(
                "SeismicCheckPlaceholderBtn", "耐震検討", "この機能は現在開発中です。", "b420_Inactive");
            RibbonAuthStateController.RegisterRankGatedButtons(seismicCheckBtn, seismicCheckPlaceholderBtn);

            var phaseSequenceCheckBtn = routeManagePanel.AddPushButton<PhaseSequenceCheckCommand>(
                "PhaseSequenceCheckBtn", "相順確認", "選択した系統に相順を表示します。", "b803",
                tooltipContext: "同じ系統を再クリックすると表示色を反転できます。");
            var phaseSequenceCheckPlaceholderBtn = routeManagePanel.AddPushButton<UnderDevelopmentCommand>(
                "PhaseSequenceCheckPlaceholderBtn", "相順確認", "この機能は現在開発中です。", "b803_Inactive");
            RibbonAuthStateController.RegisterRankGatedButtons(phaseSequenceCheckBtn, phaseSequenceCheckPlaceholderBtn);

            // Rotate-by-connector and rotate-on-XYZ share the "BD回転" split button on the helper
            // panel.
            var rotateConnectorBtnData = new PushButtonData("BdRotateConnectorBtn", "回転(コネクタ)", dllPath, typeof(KYBDrotateConnectorCommand).FullName)
            {
                ToolTip = "選択したファミリコネクタのZ軸を起点に、パネルで選択した角度(90°/180°)で回転します。",
                LargeImage = LoadIcon("pack://application:,,,/QUAREFEN-ValmeLix;component/Resources/Icons/Rotate_Connector.png")
            }.WithHelpUrl();

            var rotateXyzBtnData = new PushButtonData("BdRotateXyzBtn", "90°回転(XYZ軸)", dllPath, typeof(KYBDrotateCommand).FullName)
            {
                ToolTip = "選択したファミリ及び接続されている部材を、パネルで選択した軸(X/Y/Z)を起点に90°回転します。",
                LargeImage = LoadIcon("pack://application:,,,/QUAREFEN-ValmeLix;component/Resources/Icons/Rotate_XYZ.png")
            }.WithHelpUrl();

            var furikaeBdDataSplit = new SplitButtonData("BdRotateSplit", "BD回転");
            var furikaeBdSplit = subCommandPanel.AddItem(furikaeBdDataSplit) as SplitButton;
            furikaeBdSplit?.AddPushButton(rotateConnectorBtnData);
            furikaeBdSplit?.AddPushButton(rotateXyzBtnData);

            // With both buttons present, the controller receives them together with the four
            // command panels; the options panel is not among those panels.
            if (loginButton != null && logoutButton != null)
            {
                RibbonAuthStateController.Register(
                    loginButton,
                    logoutButton,
                    new[] { routePanel, editPanel, routeManagePanel, subCommandPanel });

                // The starting state follows whatever session the repository reports: logged in
                // with that session's Rank, otherwise logged out.
                var existingSession = new InMemoryAuthenticationSessionRepository().GetCurrent();
                if (existingSession != null)
                    RibbonAuthStateController.ApplyLoggedInState(existingSession.Rank);
                else
                    RibbonAuthStateController.ApplyLoggedOutState();
            }
        }

        /// <summary>
        /// アイコンファイルから BitmapImage を読み込む。
        /// </summary>
        private BitmapImage LoadIcon(string path)
        {
            // BeginInit and EndInit bracket the property changes, so the URI and cache option take
            // effect together.
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole image during EndInit rather than on first display.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // Freezing makes the bitmap read-only, which lets WPF share it across threads; the
            // returned image cannot be changed afterwards.
            image.Freeze();
            return image;
        }
    }
}
