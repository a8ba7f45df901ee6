/*
 * Runs a WPF window for voltage-drop calculation whose data work all lives in a view model built
 * from a dependency bundle, while this code handles the view side: message boxes, file dialogs,
 * column building, scroll sync and cell editing in the right-hand detail grid. The constructor
 * subscribes to the view model's request events, so the view model asks the view for dialogs,
 * column rebuilds and edit cancellation rather than touching controls itself. Edits to template
 * columns in the detail grid pass through CellEditEnding, which checks demand and power factor
 * values and then defers commit and recalculation to the dispatcher. A static factory wires the
 * service graph over the current Revit document and returns null after showing an error when
 * construction throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Input;
using ObteRo.Services.VoltageDropCalculation;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ObteRo.Utils;
using ObteRo.ViewModel;

namespace ObteRo.View.VoltageDropCalculation
{
	public partial class VoltageDropCalculationView : Window
	{
		private readonly VoltageDropCalculationViewModel _viewModel;
		private readonly VoltageDropViewEventHandler _viewEventHandler;
		private readonly VoltageDropScrollSyncHelper _scrollSyncHelper = new();
		/// <summary>
		/// Set while a demand factor alert is queued or open, so repeated edit-ending events cannot
		/// stack a second alert on top of it.
		/// </summary>
		private bool _isShowingDemandFactorError;
		private bool _isShowingPowerFactorError;
		/// <summary>
		/// These remembered folders are held only in memory for this window instance and start
		/// null, so the first dialog falls back to the downloads folder.
		/// </summary>
		private string _lastCsvImportDir;
		private string _lastCsvExportDir;
		private string _lastMainCsvExportDir;

		public VoltageDropCalculationView(VoltageDropDependencies deps)
		{
			InitializeComponent();
			_viewModel = new VoltageDropCalculationViewModel(deps);
			DataContext = _viewModel;
			// The event handler receives the main grid directly, so it can only be created after
			// InitializeComponent has built DynamicDataGrid.
			_viewEventHandler = new VoltageDropViewEventHandler(_viewModel, DynamicDataGrid);

			_viewModel.PropertyChanged += ViewModelPropertyChanged;
			// On request, the open cell edit is dropped first and then the row edit, and the view
			// model's editing column is cleared afterwards.
			_viewModel.RequestCancelEditing += (_, _) =>
			{
				CancelEditingInRightDataGrid();
				_viewModel.ClearEditingColumn();
			};
			DynamicDataGrid.PreviewMouseLeftButtonDown += _viewEventHandler.HandleColumnHeaderClick;
			DynamicDataGrid.PreviewMouseLeftButtonDown += _viewEventHandler.HandlePreviewMouseLeftButtonDown;
			DynamicDataGrid.SelectionChanged += _viewEventHandler.SuppressSelectionHighlight;

			_viewModel.RequestLoadEditDialog += ShowLoadEditDialog;
			_viewModel.RequestSaveCsvFile += HandleSaveCsvFile;
			_viewModel.RequestRebuildColumns += () => VoltageDropColumnBuilder.BuildMainAndFooterColumns(DynamicDataGrid, FooterDataGrid, _viewModel);
			
			// View 依存のメッセージ処理を委譲
			_viewModel.RequestMessage += (msg, title, icon) => MessageBox.Show(msg, title, MessageBoxButton.OK, icon);
			_viewModel.RequestConfirm += (msg, title, icon) =>
				MessageBox.Show(msg, title, MessageBoxButton.YesNo, icon) == MessageBoxResult.Yes;
			// This delegate is assigned rather than added, so only this one answer reaches the
			// view model, and it is true only when Yes is pressed.
			_viewModel.RequestCloseConfirmation = () =>
				MessageBox.Show(
					"編集内容がモデルに反映されていません。現在の状態でモデルに反映しますか？",
					"確認",
					MessageBoxButton.YesNo,
					MessageBoxImage.Question) == MessageBoxResult.Yes;
		}

		private void OnWindowLoaded(object sender, RoutedEventArgs eventArgs)
		{
			// Initialize runs first, then the main and footer columns are built, and only then is
			// scroll sync attached across the three grids.
			_viewModel.Initialize();
			VoltageDropColumnBuilder.BuildMainAndFooterColumns(DynamicDataGrid, FooterDataGrid, _viewModel);
			_scrollSyncHelper.Initialize(DynamicDataGrid, FooterDataGrid, RightDataGrid);
		}

		private void OnToggleDetailView(object sender, RoutedEventArgs eventArgs)
		{
			_viewModel.IsDetailVisible = !_viewModel.IsDetailVisible;
		}

		private void OnMainLoaded(object sender, RoutedEventArgs eventArgs)
		{
			_viewModel.AdjustDetailRowCountToMatchMain();
		}

		private void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs eventArgs)
		{
			// Scroll setup for the right grid is deferred only when the detail area becomes
			// visible, not when it is hidden.
			if (eventArgs.PropertyName == nameof(VoltageDropCalculationViewModel.IsDetailVisible) &&
				_viewModel.IsDetailVisible)
			{
				_scrollSyncHelper.DelayedRightScrollInit(RightDataGrid);
			}

			// Matched by a string literal, so this text must stay identical to the view model's
			// property name or the rebuild never runs.
			if (eventArgs.PropertyName == "CurrentDisplayMode")
			{
				_viewModel.RebuildAllWithMarkRestore();
				VoltageDropColumnBuilder.BuildMainAndFooterColumns(DynamicDataGrid, FooterDataGrid, _viewModel);
			}
		}

		private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs eventArgs)
		{
			// A true result from the view model cancels the close and keeps the window open.
			eventArgs.Cancel = _viewModel.HandleWindowClosing();
		}

		private void OnWindowSizeChanged(object sender, SizeChangedEventArgs eventArgs)
		{
			_scrollSyncHelper.UpdateRightScrollabilityDeferred(RightDataGrid);
		}

		private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
		{
			// Lets a single click start editing: a cell that is editable and not already editing
			// gets focus, its owning grid begins the edit, and Handled stops the default click
			// handling.
			if (sender is DataGridCell cell && !cell.IsEditing && !cell.IsReadOnly)
			{
				if (!cell.IsFocused)
				{
					cell.Focus();
				}

				var dataGrid = FindParent<DataGrid>(cell);
				if (dataGrid != null)
				{
					dataGrid.BeginEdit();
					eventArgs.Handled = true;
				}
			}
		}

		/// <summary>
		/// The walk starts at the child itself, so a DataGridCell searched for as DataGridCell
		/// returns itself. It returns null when the top of the visual tree is reached without a
		/// match.
		/// </summary>
		private T FindParent<T>(DependencyObject child) where T : DependencyObject
		{
			while (child != null)
			{
				if (child is T parent)
				{
					return parent;
				}
				child = VisualTreeHelper.GetParent(child);
			}
			return null;
		}

		private void ComboBox_Loaded(object sender, RoutedEventArgs eventArgs)
		{
			if (sender is ComboBox combo)
			{
				// Opening is queued at Loaded priority so the drop-down opens after the combo box
				// has finished loading instead of during the Loaded event.
				combo.Dispatcher.InvokeAsync(() => combo.IsDropDownOpen = true, System.Windows.Threading.DispatcherPriority.Loaded);
			}
		}

		private void RightDataGrid_CurrentCellChanged(object sender, EventArgs eventArgs)
		{
			if (sender is not DataGrid dg) return;

			// The row is committed only when the cell commit succeeds. Focus is then returned to
			// the grid at Input priority, after the cell change has been processed.
			if (dg.CommitEdit(DataGridEditingUnit.Cell, true))
			{
				dg.CommitEdit(DataGridEditingUnit.Row, true);
			}

			dg.Dispatcher.BeginInvoke(new Action(() => dg.Focus()), System.Windows.Threading.DispatcherPriority.Input);
		}

		private void RightDataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs eventArgs)
		{
			// Only read-only text columns are blocked here, and other column types keep their
			// default editing behavior.
			if (eventArgs.Column is DataGridTextColumn && eventArgs.Column.IsReadOnly)
			{
				eventArgs.Cancel = true;
			}
		}

		private void RightDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs eventArgs)
		{
			// Columns are told apart by their header text, so renaming a header in the column
			// builder changes which branch below runs.
			if (eventArgs.Column is not DataGridTemplateColumn) return;

			if (DataContext is not VoltageDropCalculationViewModel vm) return;
			if (eventArgs.Row.Item is not VoltageDropRowModel rowModel) return;

			var columnName = eventArgs.Column.Header?.ToString();
			// The selected column index is captured now, and the deferred callback compares it
			// with EditingColumnIndex to detect a column switch made while the edit was ending.
			var editingColumn = _viewModel.SelectedColumnIndex;
				_viewModel.StartEditingAt(editingColumn);
			// The demand factor check is skipped for feed-in box rows. The power factor check
			// applies to every row.
			if (columnName == "需要率" && !rowModel.IsFeedInBox)
			{
				ShowAlerDemandFactorInvalid(rowModel, vm);
			}
			if (columnName == "力率")
			{
				ShowAlertPowerFactorInvalid(rowModel, vm);
			}

			// Deferred to ContextIdle so the binding has written the edited value into rowModel
			// before it is read. Commit, recalculation and edit-state clearing all happen inside
			// this callback.
			System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
			{
				if (sender is DataGrid dg)
				{
					dg.CommitEdit(DataGridEditingUnit.Cell, true);
					dg.CommitEdit(DataGridEditingUnit.Row, true);
				}

				// 編集中に列が切り替わっていたら編集状態の解除のみ行う
				if (_viewModel.EditingColumnIndex != editingColumn)
				{
					ClearEditState(sender);
					return;
				}

				// A NaN demand factor means there is no usable value, so the detail table is not
				// recalculated.
				if (columnName == "需要率" && !double.IsNaN(rowModel.DemandFactor))
				{
					vm.UpdateDetailTableForSelectedColumn();
					vm.RefreshView();
				}

				if (columnName == "力率" && !double.IsNaN(rowModel.PowerFactor))
				{
					// One power factor is pushed to every row before the detail table is rebuilt,
					// and over-limit flags are recalculated after the refresh.
					vm.ApplyPowerFactorToAllRows(rowModel.PowerFactor);
					vm.UpdateDetailTableForSelectedColumn();
					vm.RefreshView();
					vm.UpdateOverLimitFlags();
				}

				// 電圧は同一TR を対象なので、デフォルトで入力された値で登録
				if (columnName?.Contains("電圧") ?? false)
				{
					vm.NotifyVoltageChangedForSameTr(rowModel);
					vm.UpdateDetailTableForSelectedColumn();
					vm.RefreshView();
					vm.UpdateOverLimitFlags();
				}

				// Runs after every branch, so selection and the editing column are cleared even
				// when no value changed.
				ClearEditState(sender);

			}), System.Windows.Threading.DispatcherPriority.ContextIdle);
		}

		private void CancelEditingInRightDataGrid()
		{
			RightDataGrid.CancelEdit(DataGridEditingUnit.Cell);
			RightDataGrid.CancelEdit(DataGridEditingUnit.Row);
		}

		private void ClearEditState(object sender)
		{
			if (sender is DataGrid dg)
			{
				// 右下の詳細テーブルだけ空白状態にする
				dg.SelectedCells.Clear();
				dg.Focus();
			}
			_viewModel.ClearEditingColumn();
		}

		/// <summary>
		/// When the value is valid or missing, the saved original is discarded at once. When it is
		/// out of range, the alert is queued at ApplicationIdle, and afterwards the saved original,
		/// if one exists, is restored and the detail table is refreshed.
		/// </summary>
		private void ShowAlerDemandFactorInvalid(VoltageDropRowModel rowModel, VoltageDropCalculationViewModel vm)
		{
			if (_isShowingDemandFactorError)
			{
				return;
			}

			if (!rowModel.HasInvalidDemandFactor)
			{
				// null は入力欠如として許容
				rowModel.ResetOriginalDemandFactor();
				return;
			}

			_isShowingDemandFactorError = true;

			Dispatcher.BeginInvoke((Action)(() =>
			{
				MessageBox.Show(
					"需要率は 0〜100 の範囲で入力してください。",
					"入力エラー",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);

				// The flag is cleared only after the modal box closes, so edit endings that occur
				// while it is open add no alerts.
				_isShowingDemandFactorError = false;

				if (rowModel.OriginalDemandFactorValue is { } original)
				{
					rowModel.DemandFactor = original;
				}
				rowModel.ResetOriginalDemandFactor();
				vm.UpdateDetailTableForSelectedColumn();
				vm.RefreshView();
			}), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
		}

		private void ShowAlertPowerFactorInvalid(VoltageDropRowModel rowModel, VoltageDropCalculationViewModel vm)
		{
			if (_isShowingPowerFactorError)
			{
				return;
			}

			if (!rowModel.HasInvalidPowerFactor)
			{
				// null は入力欠如として許容
				rowModel.ResetOriginalPowerFactor();
				return;
			}

			_isShowingPowerFactorError = true;

			Dispatcher.BeginInvoke((Action)(() =>
			{
				MessageBox.Show(
					"力率は 0〜1 の範囲で入力してください。",
					"入力エラー",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);

				_isShowingPowerFactorError = false;

				if (rowModel.OriginalPowerFactorValue is { } original)
				{
					rowModel.PowerFactor = original;
				}
				rowModel.ResetOriginalPowerFactor();
				// The restored power factor is applied to all rows again, since the invalid value
				// may already have been spread to them.
				vm.ApplyPowerFactorToAllRows(rowModel.PowerFactor);
				vm.UpdateDetailTableForSelectedColumn();
				vm.RefreshView();
			}), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
		}

		private string HandleSaveCsvFile()
		{
			// Folder choice falls back in order: the last export folder if it still exists, then
			// the downloads folder, then My Documents.
			var initialDir = !string.IsNullOrWhiteSpace(_lastMainCsvExportDir) &&
				System.IO.Directory.Exists(_lastMainCsvExportDir)
					? _lastMainCsvExportDir
					: FilePathHolder.GetDownloadsDirectory()
					  ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);

			// The sanitized document title prefixes the file name. When it is blank, a Project_
			// name with a timestamp is used, so that timestamp appears twice in the suggested file
			// name.
			var docTitle = FileNameHelper.Sanitize(RevitApi.Doc?.Title ?? string.Empty);
			if (string.IsNullOrWhiteSpace(docTitle))
			{
				docTitle = $"Project_{System.DateTime.Now:yyyyMMddHHmm}";
			}

			var saveDialog = new Microsoft.Win32.SaveFileDialog
			{
				Title = "エクスポート先を選択",
				Filter = "CSV ファイル (*.csv)|*.csv",
				AddExtension = true,
				DefaultExt = ".csv",
				OverwritePrompt = true,
				InitialDirectory = initialDir,
				FileName = $"{docTitle}_{System.DateTime.Now:yyyyMMddHHmm}.csv"
			};

			if (saveDialog.ShowDialog() == true)
			{
				_lastMainCsvExportDir = System.IO.Path.GetDirectoryName(saveDialog.FileName);
				return saveDialog.FileName;
			}

			// Null tells the view model the user cancelled the save.
			return null;
		}

		private void ShowLoadEditDialog(List<LoadModel> loadModels)
		{
			var dialogViewModel = new LoadEditDialogViewModel(
				loadModels,
				_viewModel.LoadProvider,
				_viewModel.FloorService,
				_viewModel.LoadCsvReader,
				_viewModel.LoadCsvWriter);

			// Each folder is reused only if it was set and still exists; otherwise the downloads
			// folder is used.
			var initialImportDir = !string.IsNullOrWhiteSpace(_lastCsvImportDir) &&
				System.IO.Directory.Exists(_lastCsvImportDir)
				? _lastCsvImportDir
				: FilePathHolder.GetDownloadsDirectory();

			var initialExportDir = !string.IsNullOrWhiteSpace(_lastCsvExportDir) &&
				System.IO.Directory.Exists(_lastCsvExportDir)
				? _lastCsvExportDir
				: FilePathHolder.GetDownloadsDirectory();

			var dialog = new LoadEditDialog
			{
				Owner = this,
				DataContext = dialogViewModel,
				LastCsvImportDirectory = initialImportDir,
				LastCsvExportDirectory = initialExportDir
			};

			var result = dialog.ShowDialog();

			// The folders the dialog ends up with are kept even when it is cancelled, so the next
			// dialog opens in the same place.
			_lastCsvImportDir = dialog.LastCsvImportDirectory;
			_lastCsvExportDir = dialog.LastCsvExportDirectory;

			// Edits and deletions reach the view model only when the dialog returns true.
			if (result == true)
			{
				var editedModels = dialogViewModel.GetEditedLoadModels();
				var deletedModels = dialogViewModel.GetDeletedLoadModels();
				_viewModel.ApplyLoadEdits(editedModels, deletedModels);
			}
		}
	}

	internal static class VoltageDropCalculationViewFactory
	{
		/// <summary>
		/// Returns null after showing the message when building the dependencies or the view
		/// model's input checks throw InvalidOperationException. Any other exception propagates
		/// to the caller.
		/// </summary>
		public static VoltageDropCalculationView TryCreate()
		{
			try
			{
				return new VoltageDropCalculationView(CreateDependencies(RevitApi.Doc));
			}
			catch (System.InvalidOperationException ex)
			{
				System.Windows.MessageBox.Show(ex.Message, "エラー", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
				return null;
			}
		}

		/// <summary>The window's services, wired over <paramref name="doc"/>.</summary>
		internal static VoltageDropDependencies CreateDependencies(Autodesk.Revit.DB.Document doc)
		{
			// Settings are loaded first because both the terminal part provider and the load
			// definition provider take them.
			var voltageDropSettingsIniLoader = new VoltageDropSettingsIniLoader();
			var voltageDropSettings = voltageDropSettingsIniLoader.LoadIniFile();
			// One FloorService instance is shared by every provider below that takes it, so they
			// all work over the same document.
			var floorService = new FloorService(doc);
			ITrDefinitionProvider trProvider = new TrDefinitionProvider(floorService);
			ITerminalPartProvider termProvider = new TerminalPartProvider(voltageDropSettings, floorService);
			IEpsDefinitionProvider epsProvider = new EpsDefinitionProvider(trProvider, termProvider);
			IPbPjMappingService pbPjMapping = new PbPjMappingService();
			var pbTypeRatingsProvider = new PbTypeRatingsProvider();
			ILoadDefinitionProvider loadDefinitionProvider = new LoadDefinitionProvider(floorService, trProvider, termProvider, epsProvider, pbPjMapping, pbTypeRatingsProvider, voltageDropSettings);
			IDetailTableCacheProvider detailCacheProvider = new DetailTableCacheProvider();
			var footerProvider = new FooterDefinitionProvider();
			IComponentTraverseService traverse = new ComponentTraverseService();
			IRouteLengthCalculatorService routeLen = new RouteLengthCalculatorService(traverse, pbPjMapping, trProvider, termProvider);
			IPluginJoinerProvider pluginJoiner = new PluginJoinerProvider(floorService);
			IPbConnectionValidator pbConnValidator = new PbConnectionValidatorService(traverse, pluginJoiner, pbPjMapping, trProvider, termProvider);
			IPbPjMappingBuilder pbMapBuilder = new PbPjMappingBuilder(pbPjMapping);
			IPbCapacityAfOptimizationService pbCapOpt = new PbCapacityAfOptimizationService();

			IBusSizeOptimizationService busOpt = new BusSizeOptimizationService();

			IPbTypeApplyService pbTypeApply = new PbTypeApplyService(doc, pbTypeRatingsProvider);
			IPbCreationService pbCreation = new PbCreationService(pbTypeApply);
			IPbReconnectionService pbReconn = new PbReconnectionService(doc, pluginJoiner, pbPjMapping, pbCreation);
			ITypeApplyService typeApply = new TypeApplyService(doc, traverse, termProvider, pbPjMapping);
			IModelApplyService modelApply = new ModelApplyService(doc, trProvider, termProvider, loadDefinitionProvider, pbReconn, pbPjMapping, pbCreation, typeApply, pbTypeApply);

			var diagramBuilder = new SystemDiagramBuilder(trProvider, epsProvider, loadDefinitionProvider, termProvider,
				new FooterDefinitionProvider(), new FooterValueBuilder(trProvider, termProvider, detailCacheProvider), floorService);

			IPjAvailabilityService pjAvailability = new PjAvailabilityService(trProvider, termProvider, traverse, pluginJoiner, pbPjMapping);
			ILoadCsvReader loadCsvReader = new LoadCsvReader();
			ILoadCsvWriter loadCsvWriter = new LoadCsvWriter();
			IVoltageDropProjectParameterRepository vdRepo = new VoltageDropProjectParameterRepository(doc);
			// The project name is read from the document once here and handed to the export
			// service.
			var csvExportService = new VoltageDropCsvExportService(
				detailCacheProvider,
				floorService,
				routeLen,
				new HeaderSettingsIniLoader(),
				doc.ProjectInformation.Name);

			// Arguments are positional, so their order must match the VoltageDropDependencies
			// constructor exactly.
			var deps = new VoltageDropDependencies(
				diagramBuilder, new OverlayHeaderService(), new DetailTableBuilder(new TrDefinition(), new TerminalPartModel()),
				trProvider, floorService, loadDefinitionProvider, termProvider, detailCacheProvider, routeLen,
				pbConnValidator, pbPjMapping, pluginJoiner, pbMapBuilder, pbCapOpt, busOpt,
				modelApply, pbTypeApply, pjAvailability, loadCsvReader, loadCsvWriter, pbTypeRatingsProvider,
				vdRepo, csvExportService);
			return deps;
		}
	}
}
