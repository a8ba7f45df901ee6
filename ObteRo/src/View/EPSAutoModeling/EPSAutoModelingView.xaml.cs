/*
 * Code-behind for a WPF window that shows a left and a right DataGrid, with a right detail pane
 * that can be shown or hidden. The view-model constructor subscribes to the view model's request
 * events and turns them into window actions: close, hide, show, dialogs, grid refreshes and cell
 * selection. Button and text-box handlers pass the actual work to helper controllers, then refresh
 * the interaction state when an action reports success. Layout code keeps two things in line with
 * measured sizes: a footer element that spans the first four left columns, and a top action panel
 * whose right edge follows the right grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObteRo.Models.EPSAutoModeling;
using ObteRo.ViewModel;

namespace ObteRo.View.EPSAutoModeling
{
	public partial class EPSAutoModelingView : Window
	{
		/// <summary>
		/// Default footer width; UpdateFooterMergedMetrics replaces it with the sum of the first
		/// four left columns' actual widths once they are measured.
		/// </summary>
		public static readonly DependencyProperty FooterMergedWidthProperty =
			DependencyProperty.Register(nameof(FooterMergedWidth), typeof(double), typeof(EPSAutoModelingView), new PropertyMetadata(274d));

		/// <summary>
		/// Default right margin. UpdateFooterMergedMetrics sets it to the first column width minus
		/// the merged width. For example, a first column of 70 and four columns totalling 274 give
		/// 70 − 274 = −204, the same as these defaults.
		/// </summary>
		public static readonly DependencyProperty FooterMergedMarginProperty =
			DependencyProperty.Register(nameof(FooterMergedMargin), typeof(Thickness), typeof(EPSAutoModelingView), new PropertyMetadata(new Thickness(0d, 0d, -204d, 0d)));

		private readonly EpsAutoModelingDialogService _dialogService;
		private readonly EpsAutoModelingScrollSyncHelper _scrollSyncHelper = new();
		private readonly EpsAutoModelingSelectionContextFactory _selectionContextFactory = new();
		private readonly EpsAutoModelingInputController _inputController = new();
		private readonly EpsAutoModelingGridActionController _gridActionController = new();
		/// <summary>
		/// Null until InitializeWith runs, and the parameterless constructor never calls it, so
		/// every use goes through a null-conditional call.
		/// </summary>
		private EpsAutoModelingGridCoordinator? _gridCoordinator;
		private EpsAutoModelingSelectionController? _selectionController;

		public double FooterMergedWidth
		{
			get => (double)GetValue(FooterMergedWidthProperty);
			set => SetValue(FooterMergedWidthProperty, value);
		}

		public Thickness FooterMergedMargin
		{
			get => (Thickness)GetValue(FooterMergedMarginProperty);
			set => SetValue(FooterMergedMarginProperty, value);
		}

		public EPSAutoModelingView()
		{
			// Built from this window's Dispatcher before InitializeComponent, so dialog requests
			// can be marshalled to the UI thread.
			_dialogService = new EpsAutoModelingDialogService(this.Dispatcher);
			InitializeComponent();
		}

		public EPSAutoModelingView(EPSAutoModelingViewModel viewModel)
		{
			ArgumentNullException.ThrowIfNull(viewModel);

			_dialogService = new EpsAutoModelingDialogService(this.Dispatcher);
			InitializeComponent();
			// Must run after InitializeComponent, because it uses named elements such as
			// LeftDataGrid and RightDataGrid and looks up columns by name.
			InitializeWith(viewModel);
		}

		private void InitializeWith(EPSAutoModelingViewModel viewModel)
		{
			DataContext = viewModel;
			_gridCoordinator = new EpsAutoModelingGridCoordinator(LeftDataGrid, RightDataGrid, CreateSystemColumnDefinitions());
			_selectionController = new EpsAutoModelingSelectionController(LeftDataGrid, _selectionContextFactory);
			// Dispatcher.Invoke runs the window call on the UI thread and blocks the thread that
			// raised the event until the call is done.
			viewModel.RequestClose += (_, __) => Dispatcher.Invoke(Close);
			viewModel.RequestHide += (_, __) => Dispatcher.Invoke(Hide);
			// Shows the window only if it is hidden and restores it from minimized, then brings it
			// to the front and gives it focus.
			viewModel.RequestShow += (_, __) => Dispatcher.Invoke(() =>
			{
				if (!IsVisible)
				{
					Show();
				}

				if (WindowState == WindowState.Minimized)
				{
					WindowState = WindowState.Normal;
				}

				Activate();
				Focus();
			});
			viewModel.RequestNotification += notification => _dialogService.ShowNotification(notification);
			// Unlike RequestNotification, this passes the window as owner of the notification.
			viewModel.RequestBlockingNotification += notification => _dialogService.ShowOwnedNotification(this, notification);
			viewModel.RequestViewRefresh += target => RefreshGrids(target);
			viewModel.RequestLeftCellSelection += request => SelectLeftCell(request.Row, request.ColumnKey);
			viewModel.RequestLeftSelectionClear += () => ClearLeftSelection();
			// Assigned rather than subscribed, so the view model holds exactly this one confirm
			// delegate.
			viewModel.RequestConfirm = _dialogService.Confirm;
			// A change to IsDetailVisible re-lays out the detail pane, and a change to DetailRows
			// refreshes the right grid's rows; other property names are ignored.
			viewModel.PropertyChanged += (_, eventArgs) =>
			{
				if (eventArgs.PropertyName == nameof(viewModel.IsDetailVisible))
				{
					UpdateDetailPaneLayout();
				}
				else if (eventArgs.PropertyName == nameof(viewModel.DetailRows))
				{
					_gridCoordinator?.RefreshRightDetailRows();
				}
			};
			Closed += (_, __) => { };

			// Sets the right column width now; the panel alignment inside it returns early because
			// the window is not loaded yet.
			UpdateDetailPaneLayout();
			UpdateInteractionState();
		}

		private void OnModelingButtonClicked(object sender, RoutedEventArgs e)
		{
			if (DataContext is not EPSAutoModelingViewModel viewModel)
			{
				return;
			}

			// The window hides only when ExecuteModeling reports success; it is hidden, not
			// closed, so RequestShow can show it again.
			if (viewModel.ExecuteModeling())
			{
				Hide();
			}
		}

		private void OnWindowLoaded(object sender, RoutedEventArgs e)
		{
			// Scroll sync and the layout hooks are attached only after load, because the code they
			// drive reads actual sizes and positions.
			_scrollSyncHelper.Initialize(LeftDataGrid, RightDataGrid);
			// LayoutUpdated fires after every layout pass, so the footer metrics and panel offset
			// follow column resizes and window resizes.
			LeftDataGrid.LayoutUpdated += OnLeftDataGridLayoutUpdated;
			RightDataGrid.LayoutUpdated += OnRightDataGridLayoutUpdated;
			SizeChanged += OnWindowSizeChanged;
			UpdateFooterMergedMetrics();
			UpdateDetailPaneLayout();
			UpdateRightDetailEditability();
		}

		private void OnLeftDataGridLayoutUpdated(object? sender, EventArgs e)
		{
			UpdateFooterMergedMetrics();
		}

		private void OnRightDataGridLayoutUpdated(object? sender, EventArgs e)
		{
			AlignTopActionPanelToRightPane();
		}

		private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
		{
			AlignTopActionPanelToRightPane();
		}

		private void OnToggleDetailView(object sender, RoutedEventArgs e)
		{
			if (DataContext is not EPSAutoModelingViewModel viewModel)
			{
				return;
			}

			// Flipping the flag also raises PropertyChanged, which by itself calls
			// UpdateDetailPaneLayout, so the layout update runs twice.
			viewModel.IsDetailVisible = !viewModel.IsDetailVisible;
			UpdateDetailPaneLayout();
		}

		private void OnEpsNameTextBoxLostFocus(object sender, RoutedEventArgs e)
		{
			if (sender is not TextBox textBox || DataContext is not EPSAutoModelingViewModel viewModel)
			{
				return;
			}

			_inputController.NormalizeEpsName(textBox, viewModel);
		}

		private void OnSystemNameTextBoxLostFocus(object sender, RoutedEventArgs e)
		{
			if (sender is not TextBox textBox || DataContext is not EPSAutoModelingViewModel viewModel)
			{
				return;
			}

			_inputController.NormalizeSystemName(textBox, viewModel);
		}

		private void OnPitchTextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			_inputController.HandleNumericPreviewTextInput(e);
		}

		private void OnPitchTextBoxPasting(object sender, DataObjectPastingEventArgs e)
		{
			_inputController.HandleNumericPasting(e);
		}

		private void OnPitchTextBoxLostFocus(object sender, RoutedEventArgs e)
		{
			if (sender is not TextBox textBox || DataContext is not EPSAutoModelingViewModel viewModel)
			{
				return;
			}

			_inputController.NormalizePitch(textBox, viewModel);
		}

		private void OnLeftDataGridSelectedCellsChanged(object? sender, SelectedCellsChangedEventArgs e)
		{
			UpdateRightDetailEditability();
		}

		private void UpdateRightDetailEditability()
		{
			_selectionController?.UpdateInteractionState(DataContext, _gridCoordinator);
		}

		/// <summary>
		/// Clicks on the first four display positions of the left grid clear the selection and are
		/// swallowed. A click on the single cell that is already selected deselects it. Any other
		/// click falls through to normal selection, and SelectedCellsChanged then updates the right
		/// pane.
		/// </summary>
		private void OnLeftCellPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (sender is not DataGridCell cell)
			{
				return;
			}

			// Ignores cells whose nearest DataGrid ancestor is not LeftDataGrid.
			var ownerGrid = FindVisualParent<DataGrid>(cell);
			if (!ReferenceEquals(ownerGrid, LeftDataGrid))
			{
				return;
			}

			if (cell.DataContext == null || cell.Column == null)
			{
				return;
			}

			// These are the same four leading columns the footer merges. Setting Handled stops the
			// grid from selecting them.
			if (cell.Column.DisplayIndex < 4)
			{
				_gridCoordinator?.ClearLeftSelection();
				e.Handled = true;
				UpdateRightDetailEditability();
				return;
			}

			// Counts as already selected only when exactly one cell is selected and it has the
			// same row item and the same column.
			var isAlreadySelected = LeftDataGrid.SelectedCells.Count == 1 &&
				Equals(LeftDataGrid.SelectedCells[0].Item, cell.DataContext) &&
				LeftDataGrid.SelectedCells[0].Column == cell.Column;

			if (!isAlreadySelected)
			{
				return;
			}

			_gridCoordinator?.ClearLeftSelection();
			e.Handled = true;
			UpdateRightDetailEditability();
		}

		private void UpdateDetailPaneLayout()
		{
			if (DataContext is not EPSAutoModelingViewModel viewModel)
			{
				return;
			}

			// The right column has zero width when the detail pane is hidden and one star
			// otherwise.
			RightPaneColumn.Width = viewModel.IsDetailVisible
				? new GridLength(1d, GridUnitType.Star)
				: new GridLength(0d);
			AlignTopActionPanelToRightPane();
		}

		/// <summary>
		/// Moves TopActionPanel sideways with a render transform so that its right edge lines up
		/// with the right edge of RightDataGrid.
		/// </summary>
		private void AlignTopActionPanelToRightPane()
		{
			// The handlers that call this can fire before load or before the named parts exist, so
			// it does nothing in that case.
			if (!IsLoaded || TopActionPanel == null || RightPaneRoot == null || RightDataGrid == null)
			{
				return;
			}

			// With no detail pane there is nothing to line up with, so any existing offset is
			// removed.
			if (DataContext is not EPSAutoModelingViewModel viewModel || !viewModel.IsDetailVisible)
			{
				TopActionPanel.RenderTransform = Transform.Identity;
				return;
			}

			// Deferred to Loaded priority so that positions are read after the pending layout pass
			// has finished.
			Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
			{
				if (!IsLoaded || RightPaneRoot.Visibility != Visibility.Visible)
				{
					TopActionPanel.RenderTransform = Transform.Identity;
					return;
				}

				var panelTransform = TopActionPanel.TransformToAncestor(this);
				var rightGridTransform = RightDataGrid.TransformToAncestor(this);
				var panelOrigin = panelTransform.Transform(new Point(0d, 0d));
				var gridOrigin = rightGridTransform.Transform(new Point(0d, 0d));
				var currentTranslateX = TopActionPanel.RenderTransform is TranslateTransform translateTransform ? translateTransform.X : 0d;
				// TransformToAncestor includes the current render offset, so the offset is
				// subtracted to get the panel's own position. For example, origin 500 − offset 20
				// + width 200 = 680; with a grid right edge of 400 + 300 = 700, the shift is 20.
				var unclippedPanelRight = panelOrigin.X - currentTranslateX + TopActionPanel.ActualWidth;
				var gridRight = gridOrigin.X + RightDataGrid.ActualWidth;
				var requiredShift = gridRight - unclippedPanelRight;

				// Differences of half a pixel or less reset the transform instead of keeping a
				// sub-pixel shift.
				TopActionPanel.RenderTransform = Math.Abs(requiredShift) <= 0.5d
					? Transform.Identity
					: new TranslateTransform(requiredShift, 0d);
			}));
		}

		private void UpdateInteractionState()
		{
			_selectionController?.UpdateInteractionState(DataContext, _gridCoordinator);
		}

		/// <summary>
		/// For each key in EPSAutoModelingSystemColumnKeys.All, in that order, looks up the named
		/// element key + "Column" and keeps the pair only if that element is a
		/// DataGridTemplateColumn; keys with no match are dropped silently.
		/// </summary>
		private IReadOnlyList<(string Key, DataGridTemplateColumn Column)> CreateSystemColumnDefinitions()
		{
			var definitions = new List<(string Key, DataGridTemplateColumn Column)>();
			definitions.AddRange(EPSAutoModelingSystemColumnKeys.All
				.Select(columnKey => (Key: columnKey, Column: FindName(columnKey + "Column") as DataGridTemplateColumn))
				.Where(item => item.Column != null)
				.Select(item => (item.Key, Column: item.Column!)));

			return definitions;
		}

		/// <summary>
		/// The interaction state is refreshed only when a column was actually added.
		/// </summary>
		private void OnAddSystemColumnButtonClicked(object sender, RoutedEventArgs e)
		{
			if (_gridActionController.TryAddSystemColumn(_gridCoordinator))
			{
				UpdateInteractionState();
			}
		}

		private void SelectLeftCell(EPSAutoModelingRowModel row, string columnKey)
		{
			_gridCoordinator?.SelectLeftCell(row, columnKey);
			UpdateRightDetailEditability();
		}

		private void OnCopySystemButtonClicked(object sender, RoutedEventArgs e)
		{
			_gridActionController.CopySelectedSystem(DataContext as EPSAutoModelingViewModel, _inputController, RightDataGrid, LeftDataGrid);
		}

		private void OnPasteSystemButtonClicked(object sender, RoutedEventArgs e)
		{
			if (_gridActionController.TryPasteSelectedSystem(DataContext as EPSAutoModelingViewModel, _inputController, RightDataGrid, LeftDataGrid))
			{
				UpdateInteractionState();
			}
		}

		/// <summary>
		/// Runs on every left-grid layout pass and needs at least four columns. It skips updates
		/// while widths are still zero, so the defaults stay until real measurements exist.
		/// </summary>
		private void UpdateFooterMergedMetrics()
		{
			if (LeftDataGrid.Columns.Count < 4)
			{
				return;
			}

			var footerNameColumnMinWidth = LeftDataGrid.Columns[0].ActualWidth;
			var footerMergedWidth = LeftDataGrid.Columns.Take(4).Sum(column => column.ActualWidth);
			if (footerMergedWidth <= 0 || footerNameColumnMinWidth <= 0)
			{
				return;
			}

			FooterMergedWidth = footerMergedWidth;
			FooterMergedMargin = new Thickness(0d, 0d, footerNameColumnMinWidth - footerMergedWidth, 0d);
		}

		private void OnDeleteSystemButtonClicked(object sender, RoutedEventArgs e)
		{
			if (_gridActionController.TryDeleteSelectedSystem(DataContext as EPSAutoModelingViewModel, _gridCoordinator))
			{
				UpdateRightDetailEditability();
			}
		}

		private void OnCopyBranchButtonClicked(object sender, RoutedEventArgs e)
		{
			_gridActionController.CopySelectedBranch(DataContext as EPSAutoModelingViewModel);
		}

		private void OnPasteBranchButtonClicked(object sender, RoutedEventArgs e)
		{
			if (_gridActionController.TryPasteSelectedBranch(DataContext as EPSAutoModelingViewModel))
			{
				UpdateInteractionState();
			}
		}

		private void OnAddRowAboveButtonClicked(object sender, RoutedEventArgs e)
		{
			InsertSelectedRowRelative(true);
		}

		private void OnAddRowBelowButtonClicked(object sender, RoutedEventArgs e)
		{
			InsertSelectedRowRelative(false);
		}

		private void InsertSelectedRowRelative(bool insertAbove)
		{
			_gridActionController.TryInsertSelectedRow(DataContext as EPSAutoModelingViewModel, insertAbove);
		}

		private void OnDeleteRowButtonClicked(object sender, RoutedEventArgs e)
		{
			if (_gridActionController.TryDeleteSelectedRow(DataContext as EPSAutoModelingViewModel))
			{
				UpdateRightDetailEditability();
			}
		}

		/// <summary>
		/// Editing in the right grid is cancelled unless there is a view model and the row item is
		/// a row model; otherwise the view model decides, per row and column, whether the edit may
		/// start.
		/// </summary>
		private void OnRightDataGridBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
		{
			if (DataContext is not EPSAutoModelingViewModel viewModel)
			{
				e.Cancel = true;
				return;
			}

			if (e.Row.Item is not EPSAutoModelingRowModel row)
			{
				e.Cancel = true;
				return;
			}

			// The column's SortMemberPath serves as the column key, and a missing path becomes an
			// empty string.
			var columnKey = e.Column.SortMemberPath ?? string.Empty;
			e.Cancel = !viewModel.CanBeginDetailEdit(row, columnKey);
		}

		private void OnDemandFactorTextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			_inputController.HandleDecimalPreviewTextInput(e);
		}

		private void OnDemandFactorTextBoxPasting(object sender, DataObjectPastingEventArgs e)
		{
			_inputController.HandleDecimalPasting(e);
		}

		/// <summary>
		/// Unlike the lost-focus handlers, the focus-gain handlers do not need the view model and
		/// pass only the text box.
		/// </summary>
		private void OnDemandFactorTextBoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (sender is not TextBox textBox)
			{
				return;
			}

			_inputController.HandleDemandFactorGotFocus(textBox);
		}

		private void OnDemandFactorTextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (sender is not TextBox textBox || DataContext is not EPSAutoModelingViewModel viewModel)
			{
				return;
			}

			_inputController.NormalizeDemandFactor(textBox, viewModel);
		}

		private void OnPowerFactorTextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			_inputController.HandleDecimalPreviewTextInput(e);
		}

		private void OnPowerFactorTextBoxPasting(object sender, DataObjectPastingEventArgs e)
		{
			_inputController.HandleDecimalPasting(e);
		}

		private void OnPowerFactorTextBoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (sender is not TextBox textBox)
			{
				return;
			}

			_inputController.HandlePowerFactorGotFocus(textBox);
		}

		private void OnPowerFactorTextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (sender is not TextBox textBox || DataContext is not EPSAutoModelingViewModel viewModel)
			{
				return;
			}

			_inputController.NormalizePowerFactor(textBox, viewModel);
		}

		/// <summary>
		/// Walks up the visual tree starting from the element itself, so a child that is already a
		/// T is returned. Returns null once the root is passed without a match.
		/// </summary>
		private T? FindVisualParent<T>(DependencyObject childElement) where T : DependencyObject
		{
			var current = childElement;
			while (current != null)
			{
				if (current is T matchedParent)
				{
					return matchedParent;
				}

				current = VisualTreeHelper.GetParent(current);
			}

			return null;
		}

		private void RefreshGrids(EpsAutoModelingViewRefreshTarget target)
		{
			_gridCoordinator?.Refresh(target);
		}

		private void ClearLeftSelection()
		{
			_gridCoordinator?.ClearLeftSelection();
		}
	}
}
