/*
 * Hosts the split-route pane. The constructor builds a SplitRoutePaneViewModel around a JSON
 * settings store and binds it as DataContext. Configure forwards the tool mode to it.
 * StartWorkflow starts the view model's workflow, queues focus and full selection on the
 * split-length box, and then calls Run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ObteRo.DockablePanes;
using ObteRo.Services.Routing.Settings;
using ObteRo.ViewModel;

namespace ObteRo.View.SplitRoute
{
    public partial class SplitRoutePaneView : UserControl
    {
        private readonly SplitRoutePaneViewModel _viewModel;

        public SplitRoutePaneView()
        {
            InitializeComponent();

            var splitRouteSettingsJsonStore = new SplitRouteSettingsJsonStore();

            _viewModel = new SplitRoutePaneViewModel(splitRouteSettingsJsonStore);

            DataContext = _viewModel;
        }

        public void Configure(SplitRouteToolMode toolMode)
        {
            _viewModel.SetToolMode(toolMode);
        }

        public void StartWorkflow(RoutePaneManager paneMgr)
        {
            _viewModel.StartWorkflow(paneMgr);

            // 分割長テキストボックスへフォーカスを移し、全選択する
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                SplitLengthTextBox.Focus();
                Keyboard.Focus(SplitLengthTextBox);
                SplitLengthTextBox.SelectAll();
            }), DispatcherPriority.Render);

            // Run is called right after the focus request is queued, so the queued focus delegate
            // cannot execute before Run is entered.
            _viewModel.Run(paneMgr);
        }
    }
}
