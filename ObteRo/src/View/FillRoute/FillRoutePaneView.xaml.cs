/*
 * Code-behind for the fill-route pane. It builds its view model with a JSON settings store and
 * sets it as DataContext. Configure switches the view model to tool mode. StartWorkflow starts the
 * workflow and moves keyboard focus to the route allocation check box. Changes to that check box
 * are saved through the view model once the control has loaded.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.UI.Selection;
using ObteRo.DockablePanes;
using ObteRo.Services.Routing;
using ObteRo.Services.Routing.Settings;
using ObteRo.ViewModel;

namespace ObteRo.View.FillRoute
{
    /// <summary>
    /// 複線更新機能で使用する画面を表す。
    ///
    /// 画面操作とViewModelを結び付ける。
    /// </summary>
    public partial class FillRoutePaneView : UserControl
    {
        /// <summary>
        /// 画面が参照する処理単位を表す。
        ///
        /// 個別処理ではなく、関連する処理群を提供するために使用する。
        /// </summary>
        private readonly FillRoutePaneViewModel _viewModel;

        /// <summary>
        /// 新しいインスタンスを生成する。
        ///
        /// このメソッドは初期化処理を担当する。
        /// </summary>
        public FillRoutePaneView()
        {
            InitializeComponent();
            // The settings store is created here and given only to the view model, which reads and
            // saves the route allocation setting through it.
            var settingsStore = new DockablePaneCommonSettingsJsonStore();
            _viewModel = new FillRoutePaneViewModel(settingsStore);
            DataContext = _viewModel;
        }

        /// <summary>
        /// 表示前にViewModelをツールモードへ設定する。
        /// </summary>
        public void Configure()
        {
            _viewModel.SetToolMode();
        }

        /// <summary>
        /// ドッキングペイン表示中に複線更新作業を開始する。
        /// </summary>
        /// <param name="paneMgr">ペイン閉じ要求用の管理クラス。</param>
        public void StartWorkflow(RoutePaneManager paneMgr)
        {
            ArgumentNullException.ThrowIfNull(paneMgr);
            _viewModel.StartWorkflow();

            // ペイン表示後すぐにチェックボックスへフォーカスを当てる。
            Dispatcher.BeginInvoke(() =>
            {
                // Queued at Render priority, so focus is set after the pane has been laid out.
                // Both logical focus and keyboard focus are set, so key presses reach the check
                // box at once.
                RouteAllocationCheckBox.Focus();
                System.Windows.Input.Keyboard.Focus(RouteAllocationCheckBox);
            },
            System.Windows.Threading.DispatcherPriority.Render);
        }

        private void RouteAllocationCheckBox_OnChanged(object? sender, System.Windows.RoutedEventArgs e)
        {
            // Change events raised before IsLoaded becomes true are ignored, so only changes made
            // after load are saved.
            if (!this.IsLoaded)
            {
                return;
            }
            _viewModel.SaveRouteAllocationSetting();
        }
    }
}
