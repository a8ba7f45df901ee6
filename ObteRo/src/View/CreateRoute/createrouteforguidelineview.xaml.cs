/*
 * Code-behind for a route pane that builds its own CreateRouteViewModel and binds it as
 * DataContext. The view model gets an INI-based route length provider, a JSON store of shared pane
 * settings and an error-dialog callback. StartWorkflow loads the stored route-allocation flag into
 * the view model, queues focus back to the length box and then calls Run. Checkbox changes made
 * after load are saved through the view model.
 */
using ObteRo.DockablePanes;
using ObteRo.Services.Routing.Settings;
using ObteRo.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObteRo.View.CreateRoute
{
    public partial class CreateRouteForGuideLineView : UserControl
    {
        private readonly CreateRouteViewModel _viewModel;
        private readonly DockablePaneCommonSettingsJsonStore _dockablePaneCommonSettingsStore;

        public CreateRouteForGuideLineView()
        {
            InitializeComponent();

            IRouteLengthSettingsProvider routeLengthSettingsProvider = new RouteLengthSettingsIniLoader();
            _dockablePaneCommonSettingsStore = new DockablePaneCommonSettingsJsonStore();

            // The lambda matches the view model's (title, message) callback to MessageBox.Show,
            // which takes the message first and the title second.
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

            if (RouteLengthTextBox != null && RouteLengthTextBox.IsEnabled)
            {
                // 再表示の直後に数値欄へフォーカスを戻す。
                this.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // This runs later from the dispatcher queue, not inline. Focus and
                    // Keyboard.Focus set logical and keyboard focus, and SelectAll lets a typed
                    // value replace the old one.
                    RouteLengthTextBox.Focus();
                    System.Windows.Input.Keyboard.Focus(RouteLengthTextBox);
                    RouteLengthTextBox.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Render);
            }

            _viewModel.Run(paneMgr);
        }


        private void ApplyInitialDockablePaneSettings()
        {
            // A load failure is shown in a dialog and swallowed, so Run still starts with whatever
            // allocation flag the view model already holds.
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
            // Changes raised before the control is loaded, such as during InitializeComponent, are
            // not saved.
            if (!IsLoaded)
                return;

            _viewModel.SaveRouteAllocationSetting();
        }
    }
}
