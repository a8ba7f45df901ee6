/*
 * Sets up the guideline stretch-route pane. The constructor gives the control a
 * StretchRouteViewModel built on INI-loaded route-length settings, unless a DataContext is already
 * present. StartWorkflow queues focus and full selection on the route-length box, then hands the
 * pane manager to the view model's Run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using ObteRo.DockablePanes;
using ObteRo.Services.Routing.Settings;
using ObteRo.ViewModel;

namespace ObteRo.View.StrechRoute
{
    public partial class StrechRouteForGuideLineView : UserControl
    {
        public StrechRouteForGuideLineView()
        {
            InitializeComponent();

            // 経路長に関する設定は、新規DataContextを作る前にINIファイルから読み込む
            var routeLengthSettingsProvider = new RouteLengthSettingsIniLoader();

            if (DataContext == null)
            {
                DataContext = new StretchRouteViewModel(routeLengthSettingsProvider);
            }
        }

        public void StartWorkflow(RoutePaneManager paneMgr)
        {
            // If the DataContext is anything other than a StretchRouteViewModel, including null,
            // the method returns without requesting focus or running a workflow.
            if (DataContext is not StretchRouteViewModel viewModel)
            {
                return;
            }

            if (RouteLengthTextBox != null && RouteLengthTextBox.IsEnabled)
            {
                // 経路長テキストボックスへフォーカスを移し、全選択する
                Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        RouteLengthTextBox.Focus();
                        Keyboard.Focus(RouteLengthTextBox);
                        RouteLengthTextBox.SelectAll();
                    }),
                    DispatcherPriority.Render);
            }

            viewModel.Run(paneMgr);
        }
    }
}
