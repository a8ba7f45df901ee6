/*
 * Keeps three DataGrids scrolling together: vertical movement is mirrored between the main and
 * right grids, and horizontal movement between the main and footer grids. Initialize must run
 * first; it finds each grid's inner ScrollViewer by walking the visual tree and subscribes to
 * ScrollChanged. The right grid can be rebound later by DelayedRightScrollInit, which also resizes
 * it through UpdateRightScrollability. Scroll-bar thumbs get drag handlers that switch deferred
 * scrolling on only while a vertical thumb is dragged. DetachAll undoes every subscription, and
 * the list of thumb handlers is the shared state it relies on.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObteRo.View.VoltageDropCalculation
{
	/// <summary>
	/// One instance is meant to serve one set of grids; calling Initialize again rewires it to new
	/// grids.
	/// </summary>
	public class VoltageDropScrollSyncHelper
	{
		/// <summary>
		/// Inner ScrollViewers of the main, footer and right grids; any of them stays null when the
		/// template holds none, and every handler checks for that.
		/// </summary>
		private ScrollViewer _mainScrollViewer;
		private ScrollViewer _footerScrollViewer;
		private ScrollViewer _rightScrollViewer;
		/// <summary>
		/// Set around each forwarded scroll call, so that a ScrollChanged raised during that call
		/// is not bounced back the other way.
		/// </summary>
		private bool _isSyncingVertical;
		private bool _isSyncingHorizontal;

		/// <summary>
		/// Call this after the grids exist; any earlier subscriptions are removed first.
		/// </summary>
		public void Initialize(DataGrid mainGrid, DataGrid footerGrid, DataGrid rightGrid)
		{
			// Without detaching first, a repeated call would stack handlers and forward each
			// scroll several times.
			DetachAll();

			// Applying templates builds the visual tree, so the ScrollViewer search below has
			// children to walk even before the grids are shown.
			mainGrid.ApplyTemplate();
			footerGrid.ApplyTemplate();
			rightGrid.ApplyTemplate();

			_mainScrollViewer = GetScrollViewer(mainGrid);
			_footerScrollViewer = GetScrollViewer(footerGrid);
			_rightScrollViewer = GetScrollViewer(rightGrid);

			if (_mainScrollViewer != null)
			{
				_mainScrollViewer.ScrollChanged += OnMainScrollChanged;
				WireVerticalOnlyDeferred(_mainScrollViewer);
			}

			if (_footerScrollViewer != null)
			{
				_footerScrollViewer.ScrollChanged += OnFooterScrollChanged;
				WireVerticalOnlyDeferred(_footerScrollViewer);
			}

			if (_rightScrollViewer != null)
			{
				_rightScrollViewer.ScrollChanged += OnRightScrollChanged;
				WireVerticalOnlyDeferred(_rightScrollViewer);
			}
		}

		/// <summary>
		/// Runs at Loaded priority, once the right grid has finished loading, because its
		/// ScrollViewer may only exist or be replaced at that point.
		/// </summary>
		public void DelayedRightScrollInit(DataGrid rightGrid)
		{
			rightGrid.Dispatcher.BeginInvoke(new Action(()=> {
				if (_rightScrollViewer != null)
				{
					_rightScrollViewer.ScrollChanged -= OnRightScrollChanged;
				}

				rightGrid.ApplyTemplate();
				_rightScrollViewer = GetScrollViewer(rightGrid);

				if (_rightScrollViewer != null)
				{
					_rightScrollViewer.ScrollChanged += OnRightScrollChanged;

					if (_mainScrollViewer != null)
					{
						// Aligns the new right viewer with the main grid's current position so
						// that the rows line up straight away.
						_rightScrollViewer.ScrollToVerticalOffset(_mainScrollViewer.VerticalOffset);
					}

					WireVerticalOnlyDeferred(_rightScrollViewer);
				}

				UpdateRightScrollability(rightGrid);
			}), DispatcherPriority.Loaded);
		}

		/// <summary>
		/// Does nothing until the main viewer is known.
		/// </summary>
		public void UpdateRightScrollability(DataGrid rightGrid)
		{
			if (_mainScrollViewer == null)
			{
				return;
			}

			// Scrollable means the content is at least one unit taller than the view; for example,
			// extent 500 and viewport 499.5 give 0.5, so the result is not scrollable.
			bool isScrollable = Math.Abs(_mainScrollViewer.ExtentHeight - _mainScrollViewer.ViewportHeight) >= 1.0;

			if (!isScrollable)
			{
				// With no scrolling, the right grid's vertical bar is disabled and its bottom
				// margin shrinks from 15 to 3.
				ScrollViewer.SetVerticalScrollBarVisibility(rightGrid, ScrollBarVisibility.Disabled);
				rightGrid.SetValue(ScrollViewer.CanContentScrollProperty, false);
				rightGrid.Margin = new System.Windows.Thickness(10, 10, 10, 3);
			}
			else
			{
				ScrollViewer.SetVerticalScrollBarVisibility(rightGrid, ScrollBarVisibility.Auto);
				rightGrid.SetValue(ScrollViewer.CanContentScrollProperty, true);
				rightGrid.Margin = new System.Windows.Thickness(10, 10, 10, 15);
			}
		}

		/// <summary>
		/// Render priority lets layout settle first, so the main viewer's extent and viewport
		/// reflect new content.
		/// </summary>
		public void UpdateRightScrollabilityDeferred(DataGrid rightGrid)
		{
			rightGrid.Dispatcher.BeginInvoke(new Action(()=> {
				UpdateRightScrollability(rightGrid);
			}), DispatcherPriority.Render);
		}

		/// <summary>
		/// Main drives both partners: vertical changes go to the right grid, horizontal changes go
		/// to the footer.
		/// </summary>
		private void OnMainScrollChanged(object sender, ScrollChangedEventArgs eventArgs)
		{
			if (!_isSyncingVertical && eventArgs.VerticalChange != 0)
			{
				_isSyncingVertical = true;
				_rightScrollViewer?.ScrollToVerticalOffset(eventArgs.VerticalOffset);
				_isSyncingVertical = false;
			}

			if (!_isSyncingHorizontal && eventArgs.HorizontalChange != 0)
			{
				_isSyncingHorizontal = true;
				_footerScrollViewer?.ScrollToHorizontalOffset(eventArgs.HorizontalOffset);
				_isSyncingHorizontal = false;
			}
		}

		/// <summary>
		/// Footer only forwards horizontal movement; its vertical changes are ignored.
		/// </summary>
		private void OnFooterScrollChanged(object sender, ScrollChangedEventArgs eventArgs)
		{
			if (_mainScrollViewer == null)
			{
				return;
			}

			if (!_isSyncingHorizontal && eventArgs.HorizontalChange != 0)
			{
				_isSyncingHorizontal = true;
				_mainScrollViewer.ScrollToHorizontalOffset(eventArgs.HorizontalOffset);
				_isSyncingHorizontal = false;
			}
		}

		/// <summary>
		/// Right grid only forwards vertical movement back to the main grid.
		/// </summary>
		private void OnRightScrollChanged(object sender, ScrollChangedEventArgs eventArgs)
		{
			if (_mainScrollViewer == null)
			{
				return;
			}

			if (!_isSyncingVertical && eventArgs.VerticalChange != 0)
			{
				_isSyncingVertical = true;
				_mainScrollViewer.ScrollToVerticalOffset(eventArgs.VerticalOffset);
				_isSyncingVertical = false;
			}
		}

		/// <summary>
		/// Depth-first search that returns the first ScrollViewer met, which can be the root
		/// itself, applying templates on the way down.
		/// </summary>
		private ScrollViewer GetScrollViewer(DependencyObject rootElement)
		{
			if (rootElement is FrameworkElement frameworkElement)
			{
				frameworkElement.ApplyTemplate();
			}

			if (rootElement is ScrollViewer scrollViewer)
			{
				return scrollViewer;
			}

			int childCount = VisualTreeHelper.GetChildrenCount(rootElement);

			for (int childIndex = 0; childIndex < childCount; childIndex++)
			{
				DependencyObject child = VisualTreeHelper.GetChild(rootElement, childIndex);
				ScrollViewer result = GetScrollViewer(child);

				if (result != null)
				{
					return result;
				}
			}

			return null;
		}

		/// <summary>
		/// Unsubscribes everything Initialize and WireVerticalOnlyDeferred added, then turns
		/// deferred scrolling off on all three viewers.
		/// </summary>
		private void DetachAll()
		{
			if (_mainScrollViewer != null)
			{
				_mainScrollViewer.ScrollChanged -= OnMainScrollChanged;
			}

			if (_footerScrollViewer != null)
			{
				_footerScrollViewer.ScrollChanged -= OnFooterScrollChanged;
			}

			if (_rightScrollViewer != null)
			{
				_rightScrollViewer.ScrollChanged -= OnRightScrollChanged;
			}

			// Each entry holds the thumb together with the exact delegates added to it, because
			// the lambdas can only be removed through those same references.
			for (int index = 0; index < _thumbHandlers.Count; index++)
			{
				try { _thumbHandlers[index].Item1.DragStarted -= _thumbHandlers[index].Item2; } catch (Exception) { }
				try { _thumbHandlers[index].Item1.DragCompleted -= _thumbHandlers[index].Item3; } catch (Exception) { }
			}

			_thumbHandlers.Clear();

			if (_mainScrollViewer != null)
			{
				_mainScrollViewer.IsDeferredScrollingEnabled = false;
			}

			if (_footerScrollViewer != null)
			{
				_footerScrollViewer.IsDeferredScrollingEnabled = false;
			}

			if (_rightScrollViewer != null)
			{
				_rightScrollViewer.IsDeferredScrollingEnabled = false;
			}
		}

		/// <summary>
		/// Hooks the thumbs of both scroll bars so that dragging a vertical thumb defers content
		/// updates, while a horizontal drag keeps live scrolling.
		/// </summary>
		private void WireVerticalOnlyDeferred(ScrollViewer scrollViewer)
		{
			scrollViewer.IsDeferredScrollingEnabled = false;

			ScrollBar verticalScrollBar = FindScrollBar(scrollViewer, Orientation.Vertical);
			ScrollBar horizontalScrollBar = FindScrollBar(scrollViewer, Orientation.Horizontal);

			Thumb vThumb = GetThumb(verticalScrollBar);
			Thumb hThumb = GetThumb(horizontalScrollBar);

			if (vThumb != null)
			{
				// The lambdas capture this viewer, so each thumb toggles only its own
				// ScrollViewer.
				DragStartedEventHandler vStartHandler = (sender, args) => OnVerticalDragStarted(scrollViewer);
				DragCompletedEventHandler vCompleteHandler = (sender, args) => OnVerticalDragCompleted(scrollViewer);
				vThumb.DragStarted += vStartHandler;
				vThumb.DragCompleted += vCompleteHandler;
				_thumbHandlers.Add(Tuple.Create<Thumb, DragStartedEventHandler, DragCompletedEventHandler>(vThumb, vStartHandler, vCompleteHandler));
			}

			if (hThumb != null)
			{
				DragStartedEventHandler hStartHandler = (sender, args) => OnHorizontalDragStarted(scrollViewer);
				DragCompletedEventHandler hCompleteHandler = (sender, args) => OnHorizontalDragCompleted(scrollViewer);
				hThumb.DragStarted += hStartHandler;
				hThumb.DragCompleted += hCompleteHandler;
				_thumbHandlers.Add(Tuple.Create<Thumb, DragStartedEventHandler, DragCompletedEventHandler>(hThumb, hStartHandler, hCompleteHandler));
			}
		}

		private void OnVerticalDragStarted(ScrollViewer scrollViewer)
		{
			scrollViewer.IsDeferredScrollingEnabled = true;
		}

		/// <summary>
		/// Switching back is queued at Loaded priority, so the deferred jump to the final offset is
		/// processed before live scrolling resumes.
		/// </summary>
		private void OnVerticalDragCompleted(ScrollViewer scrollViewer)
		{
			scrollViewer.Dispatcher.BeginInvoke(new Action(()=> {
				scrollViewer.IsDeferredScrollingEnabled = false;
			}), DispatcherPriority.Loaded);
		}

		/// <summary>
		/// Both horizontal handlers keep deferral off, so horizontal dragging scrolls the content
		/// live.
		/// </summary>
		private void OnHorizontalDragStarted(ScrollViewer scrollViewer)
		{
			scrollViewer.IsDeferredScrollingEnabled = false;
		}

		private void OnHorizontalDragCompleted(ScrollViewer scrollViewer)
		{
			scrollViewer.IsDeferredScrollingEnabled = false;
		}

		/// <summary>
		/// Depth-first search below root, not including root, returning the first ScrollBar with
		/// the requested orientation.
		/// </summary>
		private ScrollBar FindScrollBar(DependencyObject root, Orientation orientation)
		{
			int childCount = VisualTreeHelper.GetChildrenCount(root);

			for (int childIndex = 0; childIndex < childCount; childIndex++)
			{
				DependencyObject child = VisualTreeHelper.GetChild(root, childIndex);

				if (child is ScrollBar scrollBar && scrollBar.Orientation == orientation)
				{
					return scrollBar;
				}

				ScrollBar nested = FindScrollBar(child, orientation);
				if (nested != null)
				{
					return nested;
				}
			}

			return null;
		}

		private Thumb GetThumb(ScrollBar scrollBar)
		{
			if (scrollBar == null)
			{
				return null;
			}

			scrollBar.ApplyTemplate();

			// The thumb is reached through the scroll bar template's PART_Track part; it comes
			// back null when the template has no such Track.
			Track track = scrollBar.Template?.FindName("PART_Track", scrollBar) as Track;

			if (track != null)
			{
				return track.Thumb;
			}

			return null;
		}

		private readonly List<Tuple<Thumb, DragStartedEventHandler, DragCompletedEventHandler>> _thumbHandlers = new List<Tuple<Thumb, DragStartedEventHandler, DragCompletedEventHandler>>();
	}
}
