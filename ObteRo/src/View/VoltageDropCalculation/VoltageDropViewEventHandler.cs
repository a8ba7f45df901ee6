/*
 * Turns mouse presses on the main grid into two actions: a single click on a cell or header
 * selects a column, and a double click on a cell toggles a load mark. A press starts a timer set
 * to the system double-click time. A second press before the tick runs the double-click path;
 * otherwise the tick runs the single-click path. Columns with a display index below 4 are ignored
 * in both paths.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using ObteRo.ViewModel;

namespace ObteRo.View.VoltageDropCalculation
{
	public class VoltageDropViewEventHandler
	{
		private readonly VoltageDropCalculationViewModel _viewModel;
		private readonly DataGrid _mainGrid;
		private readonly DispatcherTimer _clickTimer;
		private DependencyObject _clickSource;
		private MouseButtonEventArgs _clickArgs;
		private bool _clickPending;

		public VoltageDropViewEventHandler(VoltageDropCalculationViewModel viewModel, DataGrid mainGrid)
		{
			_viewModel = viewModel;
			_mainGrid = mainGrid;
			// The timer's interval equals the system double-click time, which is how a lone click
			// is told apart from the first half of a double click.
			_clickTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime), DispatcherPriority.Input, OnClickTimerTick, _mainGrid.Dispatcher);
			_clickTimer.Tick += OnClickTimerTick;
		}

		/// <summary>
		/// Presses on a scroll bar or thumb inside the header are skipped. A header with no column
		/// compares null &gt;= 4, which is false, so nothing is selected.
		/// </summary>
		public void HandleColumnHeaderClick(object sender, MouseButtonEventArgs e)
		{
			DependencyObject source = e.OriginalSource as DependencyObject;

			if (FindParent<ScrollBar>(source) != null || FindParent<Thumb>(source) != null)
			{
				return;
			}

			DataGridColumnHeader header = FindParent<DataGridColumnHeader>(source);

			if (header != null && header.Column?.DisplayIndex >= 4)
			{
				_viewModel.SelectedColumnIndex = header.Column.DisplayIndex;
				e.Handled = true;
			}
		}

		/// <summary>
		/// Pending state is shared with the timer tick; the event is not marked handled, so it
		/// keeps routing.
		/// </summary>
		public void HandlePreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (_clickPending)
			{
				_clickTimer.Stop();
				_clickPending = false;
				ExecuteDoubleClickAction(e.OriginalSource as DependencyObject);
				return;
			}

			_clickSource = e.OriginalSource as DependencyObject;
			_clickArgs = e;
			_clickPending = true;
			_clickTimer.Start();
		}

		private void OnClickTimerTick(object sender, EventArgs e)
		{
			_clickTimer.Stop();

			if (!_clickPending || _clickSource == null || _clickArgs == null)
			{
				return;
			}

			_clickPending = false;

			DataGridCell cell = FindParent<DataGridCell>(_clickSource);

			if (cell == null)
			{
				return;
			}

			// When Column is null, null < 4 is false, so execution falls through to the explicit
			// null check below.
			if (cell.Column?.DisplayIndex < 4)
			{
				return;
			}

			DataGridColumn column = cell.Column;

			if (column == null)
			{
				return;
			}

			_viewModel.SelectedColumnIndex = column.DisplayIndex;
			object clickSender = _clickArgs.Source;

			if (clickSender is DataGrid grid)
			{
				// Clearing is queued at Input priority so that it runs after the grid has handled
				// the click's own selection.
				grid.Dispatcher.BeginInvoke(new Action(()=> {
					grid.SelectedCells.Clear();
				}), DispatcherPriority.Input);
			}

			_clickPending = false;
			_clickSource = null;
			_clickArgs = null;
		}

		/// <summary>
		/// Uses the second press's source, not the stored first one.
		/// </summary>
		private void ExecuteDoubleClickAction(DependencyObject source)
		{
			DataGridCell cell = FindParent<DataGridCell>(source);

			if (cell == null || cell.Column?.DisplayIndex < 4)
			{
				return;
			}

			DataGridRow row = FindParent<DataGridRow>(cell);

			if (row == null)
			{
				return;
			}

			// This becomes -1 when the row is not a container generated by the main grid.
			int rowIndex = _mainGrid.ItemContainerGenerator.IndexFromContainer(row);

			if (cell.Column == null)
			{
				return;
			}

			// The column header text must be a whole number, read as an element id; for example,
			// header "12345" gives ElementId(12345), while a non-numeric header aborts.
			if (!int.TryParse(cell.Column.Header as string, out int elementIdValue))
			{
				return;
			}

			ElementId elementId = new ElementId((long)elementIdValue);
			_viewModel.ToggleLoadMarkAt(rowIndex, elementId);

			_clickPending = false;
			_clickSource = null;
			_clickArgs = null;
		}

		/// <summary>
		/// Clears the selection on every change, so cells never stay highlighted.
		/// </summary>
		public void SuppressSelectionHighlight(object sender, SelectionChangedEventArgs e)
		{
			if (sender is DataGrid grid)
			{
				grid.SelectedCells.Clear();
			}
		}

		/// <summary>
		/// Walks up the visual tree from child itself and returns the first element of type T, or
		/// null when the root is passed without a match.
		/// </summary>
		private static T FindParent<T>(DependencyObject child) where T : DependencyObject
		{
			while (child != null)
			{
				if (child is T)
				{
					break;
				}

				child = VisualTreeHelper.GetParent(child);
			}

			return child as T;
		}
	}
}
