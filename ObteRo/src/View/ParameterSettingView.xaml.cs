/*
 * Binds the given view model and reports the outcome through IsSuccess: true only when the view
 * model's Execute returns true on OK, false after Cancel or a title-bar close, and null until one
 * of these happens.
 */
using System.ComponentModel;
using System.Windows;
using ObteRo.ViewModel;

namespace ObteRo.View
{
    /// <summary>
    /// Parameter dialog reused by InsertImageHandler for every placement, so OK and Cancel hide
    /// the window instead of closing it.
    /// </summary>
    public partial class ParameterSettingView : Window
    {
        private readonly ParameterSettingViewModel _viewModel;

        public bool? IsSuccess { get; set; }

        public ParameterSettingView(ParameterSettingViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // When Execute returns false, the window stays open and IsSuccess keeps its earlier
            // value.
            if (_viewModel.Execute())
            {
                IsSuccess = true;
                Hide();
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            IsSuccess = false;
            Hide();
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // Cancelling the close keeps this window instance usable for the next Show.
            e.Cancel = true;
            IsSuccess = false;
            Hide();
        }
    }
}
