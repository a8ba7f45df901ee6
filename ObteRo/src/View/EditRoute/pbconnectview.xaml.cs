/*
 * Code-behind for a connect pane that owns a PBConnectViewModel as its DataContext and starts it
 * through StartWorkflow. Two key handlers restrict text boxes to integer input and commit values
 * on Enter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObteRo.View.EditRoute
{
    public partial class PBConnectView : UserControl
    {
        private readonly ObteRo.ViewModel.PBConnectViewModel _viewModel
            = new ObteRo.ViewModel.PBConnectViewModel();

        public PBConnectView()
        {
            InitializeComponent();
            this.DataContext = _viewModel;
        }

        public void StartWorkflow(ObteRo.DockablePanes.RoutePaneManager paneMgr)
        {
            _viewModel.Run(paneMgr);
        }

        private void TextBox_NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Each typed chunk must parse as an int, so digits pass while letters, '.' or a lone
            // '-' are rejected.
            e.Handled = !int.TryParse(e.Text, out _);
        }


        private void TextBox_EnterToLostFocus(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter pushes the bound text to the source at once, moves focus to ComboATCapa
                // when it is enabled, and is marked handled.
                if (sender is not TextBox tb) return;
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

                if (ComboATCapa.IsEnabled)
                    ComboATCapa.Focus();

                e.Handled = true;
            }
        }
    }
}
