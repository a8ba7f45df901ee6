/*
 * User control for the surface route pane that creates a CreateRouteViewModel with an INI route
 * length provider, a shared-settings JSON store and a callback that shows errors as a dialog.
 * StartWorkflow runs in a fixed order: apply the stored allocation flag, schedule focus on the
 * length box, then hand control to the view model's Run. The allocation checkbox handler saves
 * only once the control has loaded.
 */
using ObteRo.DockablePanes;
using ObteRo.Services.Routing.Settings;
using ObteRo.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObteRo.View.CreateRoute
{
    public partial class CreateRouteForSurfaceView : UserControl
    {
        private readonly CreateRouteViewModel _viewModel;
        /// <summary>
        /// The same store instance is given to the view model and read here in
        /// ApplyInitialDockablePaneSettings.
        /// </summary>
        private readonly DockablePaneCommonSettingsJsonStore _dockablePaneCommonSettingsStore;

        public CreateRouteForSurfaceView()
        {
            InitializeComponent();

            IRouteLengthSettingsProvider routeLengthSettingsProvider = new RouteLengthSettingsIniLoader();
            _dockablePaneCommonSettingsStore = new DockablePaneCommonSettingsJsonStore();

            // MessageBox.Show takes the message before the title, so the callback's arguments are
            // swapped when passed on.
            _viewModel = new CreateRouteViewModel(
                routeLengthSettingsProvider,
                _dockablePaneCommonSettingsStore,
                (title, message) => System.Windows.MessageBox.Show(
                    message,
                    title,
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error));

            this.DataContext = _viewModel;
        }

        public void StartWorkflow(RoutePaneManager paneMgr)
        {
            ApplyInitialDockablePaneSettings();

            // Focus is set only when the box exists and is enabled. The deferred call selects the
            // whole text so the next entry overwrites it.
            if (RouteLengthTextBox != null && RouteLengthTextBox.IsEnabled)
            {
                // 再表示の直後に数値欄へフォーカスを戻す。
                this.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    RouteLengthTextBox.Focus();
                    System.Windows.Input.Keyboard.Focus(RouteLengthTextBox);
                    RouteLengthTextBox.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Render);
            }

            _viewModel.Run(paneMgr);
        }


        private void ApplyInitialDockablePaneSettings()
        {
            // Any exception from Load or from applying the flag ends up as an error dialog here
            // rather than stopping the workflow.
            try
            {
                var settings = _dockablePaneCommonSettingsStore.Load();
                _viewModel.ApplyInitialRouteAllocationEnabled(settings.IsRouteAllocationEnabled);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "DockablePane 共通設定の読み込みに失敗しました：\n" + ex.Message,
                    "設定エラー",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        private void RouteAllocationCheckBox_OnChanged(object sender, RoutedEventArgs e)
        {
            // This guard keeps initialisation-time Checked/Unchecked events from writing the
            // setting back.
            if (!IsLoaded)
                return;

            _viewModel.SaveRouteAllocationSetting();
        }
    }
}
