using System.Windows;
using System.Windows.Controls;
using ObteRo.Models.InsertImage;
using ObteRo.ViewModel;

namespace ObteRo.View.InsertImage
{
    /// <summary>
    /// Pane view for the insert-image tools. Each family button passes its family name to the
    /// view model, which starts the placement.
    /// </summary>
    public partial class InsertImageView : UserControl
    {
        private readonly InsertImageViewModel _viewModel;

        public InsertImageView(InsertImageViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
        }

        private void OnFamilyButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: FamilyItem family })
            {
                _viewModel.ExecuteInsertFamily(family.FamilyName);
            }
        }
    }
}
