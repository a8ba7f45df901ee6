/*
 * Provides attached properties that switch a column outline on a DataGrid on and off and set its
 * column, brush and thickness. All four properties share one change callback. That callback finds
 * or creates the grid's ColumnOutlineAdorner on its adorner layer and pushes all four current
 * values into it, or removes the adorner when disabled. The default values match the adorner's own
 * initial values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObteRo.View.VoltageDropCalculation.Behaviors
{
    public static class ColumnOutlineBehavior
    {
        public static void SetIsEnabled(DependencyObject target, bool isEnabled)
            => target.SetValue(IsEnabledProperty, isEnabled);

        public static bool GetIsEnabled(DependencyObject target)
            => (bool)target.GetValue(IsEnabledProperty);

        public static void SetSelectedDisplayIndex(DependencyObject target, int displayIndex)
            => target.SetValue(SelectedDisplayIndexProperty, displayIndex);

        public static int GetSelectedDisplayIndex(DependencyObject target)
            => (int)target.GetValue(SelectedDisplayIndexProperty);

        public static void SetOutlineBrush(DependencyObject target, Brush outlineBrush)
            => target.SetValue(OutlineBrushProperty, outlineBrush);

        public static Brush GetOutlineBrush(DependencyObject target)
            => (Brush)target.GetValue(OutlineBrushProperty);

        public static void SetOutlineThickness(DependencyObject target, double thickness)
            => target.SetValue(OutlineThicknessProperty, thickness);

        public static double GetOutlineThickness(DependencyObject target)
            => (double)target.GetValue(OutlineThicknessProperty);

        /// <summary>
        /// Every property uses the same callback, so changing any one of them reapplies all
        /// settings.
        /// </summary>
        private static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(ColumnOutlineBehavior),
                new PropertyMetadata(false, OnChanged));

        /// <summary>
        /// -1 means no column is selected, which the adorner treats as nothing to draw.
        /// </summary>
        private static readonly DependencyProperty SelectedDisplayIndexProperty =
            DependencyProperty.RegisterAttached(
                "SelectedDisplayIndex",
                typeof(int),
                typeof(ColumnOutlineBehavior),
                new PropertyMetadata(-1, OnChanged));

        private static readonly DependencyProperty OutlineBrushProperty =
            DependencyProperty.RegisterAttached(
                "OutlineBrush",
                typeof(Brush),
                typeof(ColumnOutlineBehavior),
                new PropertyMetadata(Brushes.Blue, OnChanged));

        private static readonly DependencyProperty OutlineThicknessProperty =
            DependencyProperty.RegisterAttached(
                "OutlineThickness",
                typeof(double),
                typeof(ColumnOutlineBehavior),
                new PropertyMetadata(5.0, OnChanged));

        /// <summary>
        /// Returns without effect for targets that are not DataGrids, or for grids with no adorner
        /// layer yet. The values stay stored on the grid and are pushed on the next property change
        /// that finds a layer.
        /// </summary>
        private static void OnChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
        {
            var grid = target as DataGrid;
            if (grid == null) return;

            var layer = AdornerLayer.GetAdornerLayer(grid);
            if (layer == null) return;

            ColumnOutlineAdorner adorner = null;
            // Only the first ColumnOutlineAdorner on the grid is used, so repeated calls update
            // one instance instead of stacking new ones.
            Adorner[] adorners = layer.GetAdorners(grid);
            if (adorners != null)
            {
                foreach (var a in adorners)
                {
                    if (a is ColumnOutlineAdorner m)
                    {
                        adorner = m;
                        break;
                    }
                }
            }

            if (GetIsEnabled(grid))
            {
                if (adorner == null)
                {
                    adorner = new ColumnOutlineAdorner(grid);
                    layer.Add(adorner);
                }

                // ★ 直接 adorner.xxx を書き換えるのではなく、
                //    既存の SelectColumn / ApplyOutlineBrush / ApplyOutlineThickness を経由
                adorner.SelectColumn(GetSelectedDisplayIndex(grid));
                adorner.ApplyOutlineBrush(GetOutlineBrush(grid));
                adorner.ApplyOutlineThickness(GetOutlineThickness(grid));

                // Forces a redraw even when the calls above found nothing changed.
                adorner.InvalidateVisual();
            }
            else
            {
                if (adorner != null)
                {
                    // Removing the adorner drops its state. Enabling again creates a new one and
                    // pushes the stored property values into it.
                    layer.Remove(adorner);
                }
            }
        }
    }
}
