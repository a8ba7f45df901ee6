/*
 * Code-behind that sets a RotateViewModel as DataContext and, when the workflow starts, hands the
 * pane manager to its Run method.
 */
using System.Windows.Controls;
using Autodesk.Revit.UI.Selection;
using ObteRo.DockablePanes;
using ObteRo.ViewModel;

namespace ObteRo.View.Rotate
{
    public partial class RotateView : UserControl
    {
        private readonly RotateViewModel _viewModel = new RotateViewModel();

        public RotateView()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        // ドッキングペイン表示中に回転処理を開始する。
        public void StartWorkflow(RoutePaneManager paneMgr)
        {
            _viewModel.Run(paneMgr);
        }
    }
}
