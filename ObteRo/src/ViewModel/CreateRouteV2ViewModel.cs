/*
 * Drives a dockable pane's route creation through a replaceable application service. It holds the
 * pane inputs (click mode, route length in mm, route allocation flag and route mode) and raises
 * PropertyChanged so bindings follow them. Run passes delegates over those inputs to the service
 * and wraps the call in a session log. On failure it records an error with a diagnostic summary,
 * then rethrows, and it always hides the pane afterwards. RefreshApplicationService swaps the
 * service used by later calls. SaveRouteAllocationSetting persists the allocation flag.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows;
using System.Runtime.CompilerServices;
using ObteRo.DockablePanes;
using ObteRo.Models.Routing;
using ObteRo.Models.Routing.Settings;
using ObteRo.Services.Routing.Settings;
using ObteRo.Domain.Logging;
using ObteRo.Application.Logging;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using ObteRo.Application.Routing;
using ObteRo.Infrastructure.Family;

namespace ObteRo.ViewModel
{
    public class CreateRouteV2ViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Set once in the constructor and never null afterwards, because a failed load is replaced
        /// by built-in defaults.
        /// </summary>
        private readonly RouteLengthSettings _settings;
        private readonly DockablePaneCommonSettingsJsonStore _dockablePaneCommonSettingsStore;
        /// <summary>
        /// Not readonly so RefreshApplicationService can replace it; Run,
        /// LogSelectedComponentCompletion and BuildDiagnosticInfo read it at call time, so they use
        /// whichever service was set last.
        /// </summary>
        private CreateRouteApplicationServiceBase _createRouteApplicationService;


        private bool _isClickMode;
        /// <summary>
        /// クリックした位置まで作図モードON/OFF共通管理プロパティ
        /// </summary>
        public bool IsClickMode
        {
            get => _isClickMode;
            set
            {
                if (value == _isClickMode) return;
                _isClickMode = value;
                OnPropertyChanged();
                // CanEditRouteLength is derived from _isClickMode and has no setter of its own, so
                // it needs its own notification or bound inputs would keep the stale enabled
                // state.
                OnPropertyChanged(nameof(CanEditRouteLength));
            }
        }

        private double _routeLengthMm;
        /// <summary>
        /// ルート直線距離[mm]
        /// </summary>
        public double RouteLengthMm
        {
            get => _routeLengthMm;
            set
            {
                // double.Equals treats NaN as equal to NaN, so assigning NaN twice notifies only
                // once, which == would not do.
                if (value.Equals(_routeLengthMm)) return;
                _routeLengthMm = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Starts as true until the setter or ApplyInitialRouteAllocationEnabled changes it.
        /// </summary>
        private bool _isRouteAllocationEnabled = true;
        /// <summary>
        /// ルート割付ON/OFF
        /// </summary>
        public bool IsRouteAllocationEnabled
        {
            get => _isRouteAllocationEnabled;
            set
            {
                if (value == _isRouteAllocationEnabled) return;
                _isRouteAllocationEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// ドキュメントを跨いだ起動でUI生成時には無かったApplicationServiceを差し替える
        /// </summary>
        public void RefreshApplicationService(CreateRouteApplicationServiceBase createRouteApplicationService)
        {
            // A null argument throws and leaves the current service in place.
            if (createRouteApplicationService == null) throw new ArgumentNullException(nameof(createRouteApplicationService));
            _createRouteApplicationService = createRouteApplicationService;
        }

        /// <summary>
        /// イベントハンドラなしで共通プロパティを直接書き換える
        /// </summary>
        public void ApplyInitialRouteAllocationEnabled(bool isEnabled)
        {
            // Notifies only when the value actually changes: with the field true, passing false
            // raises one event, and passing true afterwards raises none.
            if (isEnabled == _isRouteAllocationEnabled) return;

            _isRouteAllocationEnabled = isEnabled;
            OnPropertyChanged(nameof(IsRouteAllocationEnabled));
        }

        public CreateRouteV2ViewModel(
            CreateRouteApplicationServiceBase createRouteApplicationService,
            IRouteLengthSettingsProvider settingsProvider,
            DockablePaneCommonSettingsJsonStore dockablePaneCommonSettingsStore)
        {
            if (createRouteApplicationService == null) throw new ArgumentNullException(nameof(createRouteApplicationService));
            if (settingsProvider == null) throw new ArgumentNullException(nameof(settingsProvider));
            if (dockablePaneCommonSettingsStore == null) throw new ArgumentNullException(nameof(dockablePaneCommonSettingsStore));
            _createRouteApplicationService = createRouteApplicationService;
            _dockablePaneCommonSettingsStore = dockablePaneCommonSettingsStore;

            // A failed settings load does not abort construction; the user is told and the view
            // model continues with fallback values.
            try
            {
                _settings = settingsProvider.Get();
                // Written to the field rather than the property, so no change event is raised
                // while the object is still being built.
                _routeLengthMm = _settings.DefaultCreateRouteLengthMm;
            }
            catch (Exception ex)
            {
                // 失敗時のフォールバック
                MessageBox.Show(
                    $"ルート長さ設定の読み込みに失敗しました：\n{ex.Message}",
                    "設定エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // Fallback of 4000 mm for both the create and stretch defaults, and the initial
                // route length follows it.
                _settings = new RouteLengthSettings
                {
                    DefaultCreateRouteLengthMm = 4000,
                    DefaultStretchRouteLengthMm = 4000
                };
                _routeLengthMm = _settings.DefaultCreateRouteLengthMm;
            }
        }
        /// <summary>
        /// 入力可否（クリックモードがオフならユーザー入力可能）
        /// </summary>
        public bool CanEditRouteLength => !_isClickMode;

        private RouteMode _routeMode;
        /// <summary>
        /// モード（直線モード/ガイドラインモード/参照面モード） 共通管理プロパティ
        /// </summary>
        public RouteMode RouteMode
        {
            get => _routeMode;
            set
            {
                if (value == _routeMode) return;
                _routeMode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// ルート作成を実行し、終了後にPaneを閉じる。
        /// </summary>
        public void Run(RoutePaneManager paneMgr)
        {
            if (paneMgr == null) throw new ArgumentNullException(nameof(paneMgr));
            // When the pane is not shown, the method returns before any logging and without
            // calling Hide.
            if (!paneMgr.IsShown()) return;

            string commandName;
            // Only GuideLine and Surface get their own log names; Straight and every other value
            // are logged as "ルート作成V2".
            switch (RouteMode)
            {
                case RouteMode.GuideLine:
                    commandName = "ルート作成(ガイドライン)";
                    break;

                case RouteMode.Surface:
                    commandName = "ルート作成(参照面)";
                    break;

                default:
                    commandName = "ルート作成V2";
                    break;
            }
            CommonLogContextValueObject context
                = Utils.CommonLogContextFactory.Create(
                    Utils.RevitApi.Uiapp.Application.VersionNumber,
                    Utils.RevitApi.Uiapp.Application.Username);

            // A new log service backed by an in-memory repository is built for each Run, so
            // nothing is shared between runs.
            var sessionLogService = new SessionLogApplicationService(
                new ObteRo.Infrastructure.Logging.InMemorySessionLogRepository(),
                new UsageLogApplicationService(
                    new ObteRo.Infrastructure.Logging.UsageLogGateway()));
            Guid sessionID
                = sessionLogService.BeginCommand(commandName, context);
            // Makes sure EndCommand is written exactly once: the catch block writes it before
            // flushing the error, and finally then skips it.
            bool sessionLogCompleted = false;

            try
            {
                // The lambdas read the fields at each call, so pane edits made while the service
                // is running reach it.
                _createRouteApplicationService.Execute(
                    () => _isClickMode,
                    () => _routeLengthMm,
                    () => _isRouteAllocationEnabled);
            }
            catch (Exception ex)
            {
                // Order on failure: the pending begin record, then the end record with the
                // selected component, then the error flush.
                sessionLogService.RecordPendingBeginOnError(sessionID, context);
                LogSelectedComponentCompletion(sessionLogService, sessionID, commandName, context);
                sessionLogCompleted = true;

                try
                {
                    // Waits at most 3 seconds for the flush. On timeout Wait returns false, and
                    // any exception from the flush is swallowed by the empty catch, so the
                    // original exception is what propagates.
                    System.Threading.Tasks.Task.Run(
                        () => sessionLogService.RecordAndFlushErrorAsync(
                            sessionID,
                            context,
                            ex,
                            "CreateRouteV2実行中",
                            BuildDiagnosticInfo()))
                        .Wait(TimeSpan.FromSeconds(3));
                }
                catch
                {
                }

                // throw; rethrows the original exception with its stack trace intact.
                throw;
            }
            finally
            {
                if (!sessionLogCompleted)
                {
                    LogSelectedComponentCompletion(sessionLogService, sessionID, commandName, context);
                }

                // Runs after both success and failure, so the pane is hidden whenever the method
                // got past the IsShown check.
                paneMgr.Hide();
            }
        }

        /// <summary>
        /// 選択部材のファミリ名・タイプ名を添えて終了ログを書く
        /// </summary>
        private void LogSelectedComponentCompletion(
            SessionLogApplicationService sessionLogService,
            Guid sessionID,
            string commandName,
            CommonLogContextValueObject context)
        {
            string selectedFamilyName = null;
            string selectedFamilyTypeName = null;
            // When nothing is selected, both names stay null in the end log; otherwise they are
            // whatever the resolver writes, regardless of its return value.
            var selectedComponentOrNull = _createRouteApplicationService.SelectedComponent;
            if (selectedComponentOrNull != null)
            {
                RevitElementNameResolver.TryResolveFamilyAndTypeName(
                    Utils.RevitApi.Doc,
                    selectedComponentOrNull.Id,
                    out selectedFamilyName,
                    out selectedFamilyTypeName);
            }

            sessionLogService.EndCommand(
                sessionID,
                commandName,
                context,
                selectedFamilyName,
                selectedFamilyTypeName);
        }

        /// <summary>
        /// エラー時にログ保存メッセージへ添える何をどうしてここまで進んだかの要約文字列
        /// </summary>
        private string BuildDiagnosticInfo()
        {
            // These defaults stay in place when no component is selected or name resolution
            // returns false.
            string selectedObjectText = "未選択";
            var selectedOrNull = _createRouteApplicationService.SelectedComponent;
            if (selectedOrNull != null
                && RevitElementNameResolver.TryResolveFamilyAndTypeName(
                    Utils.RevitApi.Doc, selectedOrNull.Id, out var f, out var t))
            {
                // For example, family "A", type "B" and element id 123 produce
                // "A/B(ElementId:123)".
                selectedObjectText = $"{f}/{t}(ElementId:{selectedOrNull.Id.Value})";
            }

            string createdBusductText = "なし";
            var latestBusductOrNull = _createRouteApplicationService.LatestBusduct;
            if (latestBusductOrNull != null
                && RevitElementNameResolver.TryResolveFamilyAndTypeName(
                    Utils.RevitApi.Doc, latestBusductOrNull.Id, out var f2, out var t2))
            {
                createdBusductText = $"{f2}/{t2}(ElementId:{latestBusductOrNull.Id.Value})";
            }

            string modeText = DescribeClickMode();

            // Builds a single line from the selection, the last created element and the pane
            // inputs, so the error record shows the state when the failure happened.
            return $"コマンド起動初回にピックしたオブジェクト={selectedObjectText}, "
                + $"直近に生成済みの部材(生成失敗の直前の状態)={createdBusductText}, "
                + $"Pane入力値[{modeText}, ルート長さ(mm)={_routeLengthMm}, ルート割付={_isRouteAllocationEnabled}]";
        }

        /// <summary>
        /// モードとクリックモードの状態を文章にする
        /// </summary>
        private string DescribeClickMode()
        {
            // Only Straight and Surface get wording that depends on click mode; GuideLine and any
            // other mode report the raw flag, for example "クリックモード=True".
            switch (RouteMode)
            {
                case RouteMode.Straight:
                    return _isClickMode ? "クリックした位置に作図(モード)" : "長さを指定して作図(モード)";
                case RouteMode.Surface:
                    return _isClickMode ? "参照面まで作図(モード)" : "オフセットして作図(モード)";
                default:
                    return $"クリックモード={_isClickMode}";
            }
        }

        /// <summary>
        /// Pane を閉じたタイミングで ルート割付の状態を保存する
        /// </summary>
        public void SaveRouteAllocationSetting()
        {
            // A save failure is shown to the user and not rethrown, so closing the pane continues.
            try
            {
                _dockablePaneCommonSettingsStore.Save(
                    new DockablePaneCommonSettings
                    {
                        IsRouteAllocationEnabled = _isRouteAllocationEnabled
                    });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"DockablePane 共通設定の保存に失敗しました：\n{ex.Message}",
                    "設定保存エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call
        /// OnPropertyChanged() with no argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
