/*
 * Serves the load-editing view model's requests for user interaction: file pickers for CSV import
 * and export, a three-way choice when a load name already exists, and plain notices. The handlers
 * are rewired whenever the DataContext changes. Each picker stores the folder of the last
 * confirmed file in a public property, so the next picker of that kind opens there.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ObteRo.ViewModel;

namespace ObteRo.View.VoltageDropCalculation
{
	/// <summary>
	/// Load list dialog. The file dialogs and message boxes the view model asks for are shown
	/// here; the view model closes the window itself.
	/// </summary>
	public partial class LoadEditDialog : Window
	{
		public string LastCsvImportDirectory { get; set; }

		public string LastCsvExportDirectory { get; set; }

		public LoadEditDialog()
		{
			InitializeComponent();
			DataContextChanged += OnDataContextChanged;
		}

		/// <summary>
		/// Handlers are removed from the old view model before they are added to the new one, so a
		/// replaced view model no longer calls into this window and no handler is attached twice.
		/// </summary>
		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (e.OldValue is LoadEditDialogViewModel oldViewModel)
			{
				oldViewModel.RequestOpenCsvFile -= OnRequestOpenCsvFile;
				oldViewModel.RequestSaveCsvFile -= OnRequestSaveCsvFile;
				oldViewModel.RequestDuplicateResolution -= OnRequestDuplicateResolution;
				oldViewModel.RequestNotify -= OnRequestNotify;
			}

			if (e.NewValue is LoadEditDialogViewModel newViewModel)
			{
				newViewModel.RequestOpenCsvFile += OnRequestOpenCsvFile;
				newViewModel.RequestSaveCsvFile += OnRequestSaveCsvFile;
				newViewModel.RequestDuplicateResolution += OnRequestDuplicateResolution;
				newViewModel.RequestNotify += OnRequestNotify;
			}
		}

		private string OnRequestOpenCsvFile()
		{
			var openDialog = new OpenFileDialog
			{
				Filter = "CSV ファイル (*.csv)|*.csv",
				InitialDirectory = LastCsvImportDirectory
			};

			if (openDialog.ShowDialog(this) != true)
			{
				// Null tells the view model the import was cancelled.
				return null;
			}

			// Only a confirmed pick updates the remembered folder. The full path of the chosen
			// file goes back to the view model.
			LastCsvImportDirectory = Path.GetDirectoryName(openDialog.FileName);
			return openDialog.FileName;
		}

		private string OnRequestSaveCsvFile()
		{
			var saveDialog = new SaveFileDialog
			{
				Filter = "CSV ファイル (*.csv)|*.csv",
				DefaultExt = ".csv",
				InitialDirectory = LastCsvExportDirectory
			};

			if (saveDialog.ShowDialog(this) != true)
			{
				// Null reports a cancelled export, the same way the import side does.
				return null;
			}

			LastCsvExportDirectory = Path.GetDirectoryName(saveDialog.FileName);
			return saveDialog.FileName;
		}

		private DuplicateResolution OnRequestDuplicateResolution(string loadName)
		{
			var result = MessageBox.Show(
				$"負荷名「{loadName}」は既に存在します。\nはい：上書き\nいいえ：名前に連番を付けて追加\nキャンセル：スキップ",
				"インポート",
				MessageBoxButton.YesNoCancel,
				MessageBoxImage.Question);

			// Any result other than Yes or No, including closing the box, maps to Skip.
			return result switch
			{
				MessageBoxResult.Yes => DuplicateResolution.Overwrite,
				MessageBoxResult.No => DuplicateResolution.AddWithSuffix,
				_ => DuplicateResolution.Skip
			};
		}

		private void OnRequestNotify(string message, string title, MessageBoxImage icon)
		{
			MessageBox.Show(this, message, title, MessageBoxButton.OK, icon);
		}
	}
}
