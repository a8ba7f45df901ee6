/*
 * Draws a rectangle around the body area of one DataGrid column, picked by its DisplayIndex, on
 * the grid's adorner layer. The rectangle is clipped so a scrollable column never paints over the
 * frozen columns, and a frozen column never paints over the scrollable ones. Repaints come by two
 * paths. Grid events such as size, current-cell and selection changes restart a one-frame debounce
 * timer. Scroll changes attach a CompositionTarget.Rendering handler that invalidates every frame
 * until 100 ms pass with no new activity. OnRender finds the header and scroll content presenter
 * afresh on each call, and the Apply methods drop the cached pen so it is rebuilt on next use.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObteRo.View.VoltageDropCalculation.Behaviors
{
    /// <summary>
    /// DataGrid の「単一」列ヘッダーの外周だけを装飾する Adorner（テンプレート非依存）
    /// Filler まで包括しない（列幅を直指定していない前提で安全）
    /// </summary>
    public sealed class ColumnOutlineAdorner : Adorner
    {
        /// <summary>
        /// One frame at TargetFps, about 16.7 ms. TargetFps is a const, so it already has its value
        /// when this static field is initialised, even though it is declared below.
        /// </summary>
        private static readonly TimeSpan RepaintDebounceInterval =
            TimeSpan.FromSeconds(1.0 / TargetFps);

        private readonly DataGrid _grid;
        /// <summary>
        /// Cached frozen pen. Null means CurrentPen must rebuild it from OutlineBrush and
        /// OutlineThickness on its next read.
        /// </summary>
        private Pen _pen;
        private readonly DispatcherTimer _repaintDebounce;
        /// <summary>
        /// Found lazily, either on Loaded or on the first layout pass. It stays null if no
        /// ScrollViewer is found in the grid's visual tree.
        /// </summary>
        private ScrollViewer _scrollViewer;
        private Size _lastGridSize;
        /// <summary>
        /// Environment.TickCount64 at the last scroll or viewport change, read by OnRendering to
        /// decide when to stop the per-frame loop.
        /// </summary>
        private long _lastActivityTicks;
        /// <summary>
        /// True while OnRendering is attached to CompositionTarget.Rendering, so the handler is
        /// never attached twice.
        /// </summary>
        private bool _isRendering;
        private const double TargetFps = 60.0;

        /// <summary>
        /// 暴走防止用の強制終了時間(ms)
        /// </summary>
        private const int RenderingIdleThresholdMs = 100;

        /// <summary>
        /// A negative value means no column is selected, and every repaint path and OnRender return
        /// early.
        /// </summary>
        public int SelectedDisplayIndex { get; private set; }
        public Brush OutlineBrush { get; private set; }
        public double OutlineThickness { get; private set; }

        private Pen CurrentPen =>
            _pen ?? (_pen = BuildPen());

        /// <summary>
        /// NaN makes the first comparison in RequestRepaintOnViewportChange fail, so the first
        /// layout pass always records the offsets and size.
        /// </summary>
        private double _lastHolizontalOffset = double.NaN;
        private double _lastVerticalOffset = double.NaN;

        public ColumnOutlineAdorner(DataGrid adornedElement) : base(adornedElement)
        {
            _grid = adornedElement;

            // クリック・選択がAdornerに邪魔されないように完全に透過させる
            IsHitTestVisible = false;

            // 初期値セット
            SelectedDisplayIndex = -1;
            OutlineBrush = Brushes.Blue;
            OutlineThickness = 5.0;

            // Created stopped. RequestRepaint restarts it, so a burst of events within one frame
            // interval produces a single InvalidateVisual from the tick.
            _repaintDebounce = new DispatcherTimer(
                RepaintDebounceInterval,
                DispatcherPriority.Render,
                OnRepaintDebounceTick,
                Dispatcher);

            // LayoutUpdated fires very often, so it goes through a filter that reacts only when
            // the scroll offsets or grid size actually changed.
            _grid.LayoutUpdated += (_, __) => RequestRepaintOnViewportChange();
            _grid.SizeChanged += (_, __) => RequestRepaint();
            _grid.Loaded += (_, __) => HookScrollViewer();

            _grid.CurrentCellChanged += (_, __) => RequestRepaint();
            _grid.SelectedCellsChanged += (_, __) => RequestRepaint();
        }

        private void MarkActivityNow()
        {
            _lastActivityTicks = Environment.TickCount64;
        }

        /// <summary>
        /// Stops itself so each burst of RequestRepaint calls gives one invalidation rather than
        /// one every frame.
        /// </summary>
        private void OnRepaintDebounceTick(object sender, EventArgs eventArgs)
        {
            (sender as DispatcherTimer)?.Stop();
            InvalidateVisual();
        }

        /// <summary>
        /// Builds a frozen pen. An unfrozen freezable brush is cloned first, because freezing the
        /// pen also freezes its brush, and that would freeze the caller's brush object.
        /// </summary>
        private Pen BuildPen()
        {
            var brush = OutlineBrush;
            if (brush.CanFreeze && !brush.IsFrozen)
            {
                brush = brush.CloneCurrentValue();
            }

            var pen = new Pen(brush, OutlineThickness)
            {
                LineJoin = PenLineJoin.Miter,
            };

            if (pen.CanFreeze && !pen.IsFrozen)
            {
                pen.Freeze();
            }

            return pen;
        }

        /// <summary>
        /// Runs on each Loaded. It subscribes to ScrollChanged so scrolling drives the per-frame
        /// repaint, and on Unloaded it detaches that handler and stops the Rendering loop.
        /// </summary>
        private void HookScrollViewer()
        {
            _scrollViewer = FindVisualChild<ScrollViewer>(_grid);
            if (_scrollViewer != null)
            {
                _scrollViewer.ScrollChanged += OnScrollViewerScrollChanged;
            }

            _grid.Unloaded += (_, __) =>
            {
                if (_isRendering)
                {
                    CompositionTarget.Rendering -= OnRendering;
                    _isRendering = false;
                }

                if (_scrollViewer != null)
                {
                    _scrollViewer.ScrollChanged -= OnScrollViewerScrollChanged;
                }
            };
        }

        private void OnScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // ScrollChanged can arrive with every delta at zero. Such events are ignored, so they
            // neither extend the activity window nor start the loop.
            if (e.HorizontalChange == 0 && e.VerticalChange == 0 &&
                e.ExtentWidthChange == 0 && e.ExtentHeightChange == 0 &&
                e.ViewportWidthChange == 0 && e.ViewportHeightChange == 0)
            {
                return;
            }

            MarkActivityNow();

            // Attach the per-frame handler only once. OnRendering removes it again after the idle
            // threshold.
            if (!_isRendering)
            {
                CompositionTarget.Rendering += OnRendering;
                _isRendering = true;
            }

            FastRepaint();
        }

        /// <summary>
        /// Runs once per composited frame while scrolling. If the last scroll was at tick 1000 and
        /// the current tick is 1101, the 101 ms gap exceeds RenderingIdleThresholdMs of 100, so the
        /// handler removes itself.
        /// </summary>
        private void OnRendering(object sender, EventArgs eventArgs)
        {
            if (Environment.TickCount64 - _lastActivityTicks > RenderingIdleThresholdMs)
            {
                CompositionTarget.Rendering -= OnRendering;
                _isRendering = false;
                return;
            }

            FastRepaint();
        }

        /// <summary>
        /// Invalidates at once, skipping the debounce, so the outline follows the column on every
        /// frame of a scroll.
        /// </summary>
        private void FastRepaint()
        {
            if (SelectedDisplayIndex < 0) return;
            InvalidateVisual();
        }

        /// <summary>
        /// Stop then Start restarts the interval, so repeated calls keep pushing the single repaint
        /// back until events stop for one frame interval.
        /// </summary>
        private void RequestRepaint()
        {
            if (SelectedDisplayIndex < 0) return;
            _repaintDebounce.Stop();
            _repaintDebounce.Start();
        }

        /// <summary>
        /// Driven by LayoutUpdated. It compares the current scroll offsets and grid size with the
        /// last recorded values and returns early when none changed, so ordinary layout passes do
        /// not schedule repaints.
        /// </summary>
        private void RequestRepaintOnViewportChange()
        {
            if (_scrollViewer == null)
            {
                _scrollViewer = FindVisualChild<ScrollViewer>(_grid);
            }

            var h = _scrollViewer?.HorizontalOffset ?? 0.0;
            var v = _scrollViewer?.VerticalOffset ?? 0.0;
            var size = new Size(_grid.ActualWidth, _grid.ActualHeight);

            if (h.Equals(_lastHolizontalOffset) &&
                v.Equals(_lastVerticalOffset) &&
                size.Equals(_lastGridSize))
            {
                return;
            }

            _lastHolizontalOffset = h;
            _lastVerticalOffset = v;
            _lastGridSize = size;

            MarkActivityNow();
            RequestRepaint();
        }

        /// <summary>
        /// Outlines the column whose DisplayIndex equals SelectedDisplayIndex. The outline spans
        /// the full height of the first ScrollContentPresenter found and is clipped to the frozen
        /// or scrollable region that holds the column.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (SelectedDisplayIndex < 0) return;

            var presenter = FindVisualChild<DataGridColumnHeadersPresenter>(_grid);
            var scrollHost = FindVisualChild<ScrollContentPresenter>(_grid);

            if (presenter == null || scrollHost == null) return;

            // Header containers are fetched by index and matched on DisplayIndex, since display
            // order can differ from collection order. A header with no generated container yields
            // null and is skipped.
            DataGridColumnHeader target = null;
            for (int i = 0; i < _grid.Columns.Count; i++)
            {
                var header = presenter.ItemContainerGenerator.ContainerFromIndex(i) as DataGridColumnHeader;
                if (header?.Column?.DisplayIndex == SelectedDisplayIndex)
                {
                    target = header;
                    break;
                }
            }
            if (target == null) return;

            // Both origins are translated into grid coordinates, the space the adorner draws in.
            var headerRelative = target.TranslatePoint(new Point(0, 0), _grid);
            var scrollRelative = scrollHost.TranslatePoint(new Point(0, 0), _grid);

            double x = headerRelative.X;
            double width = target.ActualWidth;
            double y = scrollRelative.Y;
            double height = scrollHost.ActualHeight;
            var targetRect = new Rect(new Point(x, y), new Size(width, height));

            // Becomes the right edge of the furthest visible frozen column header. It stays 0 when
            // FrozenColumnCount is 0 or no such header is generated, which makes the frozen region
            // empty.
            double frozenColumnsWidth = 0.0;
            for (int i = 0; i < _grid.Columns.Count; i++)
            {
                var column = _grid.Columns[i];
                if (column.Visibility != Visibility.Visible) continue;
                if (column.DisplayIndex >= _grid.FrozenColumnCount) continue;

                var header = presenter.ItemContainerGenerator.ContainerFromIndex(i) as DataGridColumnHeader;
                if (header == null) continue;

                var headerPosition = header.TranslatePoint(new Point(0, 0), _grid);
                var headerRight = headerPosition.X + header.ActualWidth;
                if (headerRight > frozenColumnsWidth)
                    frozenColumnsWidth = headerRight;
            }

            // Snapped to a pixel centre, so a right edge of 120.3 becomes 120 + 0.5 = 120.5.
            frozenColumnsWidth = Math.Round(frozenColumnsWidth) + 0.5;

            var frozenViewport = new Rect(
                new Point(0, y),
                new Size(Math.Max(0.0, frozenColumnsWidth), height));

            var scrollableViewport = new Rect(
                new Point(frozenColumnsWidth, y),
                new Size(Math.Max(0.0, _grid.ActualWidth - frozenColumnsWidth), height));

            // A frozen column is clipped to the left strip and any other column to the area right
            // of it. A scrolled column therefore vanishes under the frozen ones instead of drawing
            // over them.
            var targetViewport = target.Column.DisplayIndex < _grid.FrozenColumnCount
                ? frozenViewport
                : scrollableViewport;

            // Nothing is drawn when the column lies wholly outside its region, such as when
            // scrolled fully out of view.
            var clippedRect = Rect.Intersect(targetRect, targetViewport);
            if (clippedRect.IsEmpty || clippedRect.Width <= 0 || clippedRect.Height <= 0)
                return;

            // The clip pushed here is popped in the outer finally, including on the early return
            // below.
            drawingContext.PushClip(new RectangleGeometry(targetViewport));
            try
            {
                // The pen is centred on each line, so the rectangle is inset by half the thickness
                // to keep the whole stroke inside the clip. With thickness 5 and a clipped span
                // from 200 to 280, the lines run from 202.5 to 277.5.
                var half = OutlineThickness * 0.5;
                var drawRect = new Rect(
                    new Point(Math.Max(clippedRect.Left, targetViewport.Left) + half,
                              Math.Max(clippedRect.Top, targetViewport.Top) + half),
                    new Point(Math.Min(clippedRect.Right, targetViewport.Right) - half,
                              Math.Min(clippedRect.Bottom, targetViewport.Bottom) - half));

                if (drawRect.Width <= 0 || drawRect.Height <= 0)
                    return;

                // Guidelines snap the four edges to device pixels so the lines render sharp
                // instead of smeared across two pixels.
                var guidelines = new GuidelineSet();
                guidelines.GuidelinesX.Add(Math.Round(drawRect.Left) + 0.5);
                guidelines.GuidelinesX.Add(Math.Round(drawRect.Right) + 0.5);
                guidelines.GuidelinesY.Add(Math.Round(drawRect.Top) + 0.5);
                guidelines.GuidelinesY.Add(Math.Round(drawRect.Bottom) + 0.5);

                drawingContext.PushGuidelineSet(guidelines);
                try
                {
                    var pen = CurrentPen;
                    drawingContext.DrawLine(pen, new Point(drawRect.Left, drawRect.Top), new Point(drawRect.Right, drawRect.Top));
                    drawingContext.DrawLine(pen, new Point(drawRect.Right, drawRect.Top), new Point(drawRect.Right, drawRect.Bottom));
                    drawingContext.DrawLine(pen, new Point(drawRect.Right, drawRect.Bottom), new Point(drawRect.Left, drawRect.Bottom));
                    drawingContext.DrawLine(pen, new Point(drawRect.Left, drawRect.Bottom), new Point(drawRect.Left, drawRect.Top));
                }
                finally
                {
                    drawingContext.Pop();
                }
            }
            finally
            {
                drawingContext.Pop();
            }
        }

        /// <summary>
        /// Depth-first search below start; start itself is not tested. Each child is checked before
        /// its descendants, and the first match in that order is returned, or null when there is
        /// none.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject start) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(start); i++)
            {
                var child = VisualTreeHelper.GetChild(start, i);
                if (child is T t) return t;

                var result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }

        private void UpdateFromGrid()
        {
            // グリッド側が持つ状態に依存しているプロパティがあれば、ここで同期して再描画
            InvalidateVisual();
        }

        /// <summary>
        /// Compares by reference, so passing the same instance does nothing. Any other instance,
        /// even one with the same colour, discards the cached pen and redraws.
        /// </summary>
        public void ApplyOutlineBrush(Brush brush)
        {
            var changed = false;

            if (!ReferenceEquals(OutlineBrush, brush))
            {
                // プロパティで保持している生の値も更新しておく
                OutlineBrush = brush;

                _pen = null;
                changed = true;
            }

            if (changed)
                InvalidateVisual();
        }

        /// <summary>
        /// A new thickness discards the cached pen so CurrentPen rebuilds it with the new width.
        /// </summary>
        public void ApplyOutlineThickness(double thickness)
        {
            var changed = false;

            if (!Equals(OutlineThickness, thickness))
            {
                // プロパティで保持している生の値も更新しておく
                OutlineThickness = thickness;

                _pen = null;
                changed = true;
            }

            if (changed)
                InvalidateVisual();
        }

        /// <summary>
        /// A negative index hides the outline, and passing the current index again does nothing.
        /// </summary>
        public void SelectColumn(int displayIndex)
        {
            if (SelectedDisplayIndex == displayIndex)
                return;

            SelectedDisplayIndex = displayIndex;
            InvalidateVisual();
        }
    }
}
