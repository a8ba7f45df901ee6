/*
 * Builds, in code, a DataGrid template column whose header is a two-row stack and whose cell is a
 * stack of overlapping shapes: a gray background, an optional TR label, solid and dotted
 * horizontal and vertical lines, a square mark with a capacity value, and a white box.
 * CreateMarkColumn is called once per column. The caller-owned RenderedParentHeaders set carries
 * state between calls, so the order in which columns are created decides which one shows a shared
 * parent header. Each element binds either to flags on the row item or to Cells[BindingPath], and
 * converters decide its visibility.
 */
using ObteRo.Converters;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ObteRo.View.VoltageDropCalculation
{
    /// <summary>
    /// VoltageDropCalculation.xaml の列定義に使う CellTemplate と HeaderTemplate を
    /// コードビハインドから構築するためのファクトリ。
    /// </summary>
    public static class VoltageDropCellTemplateFactory
    {
        /// <summary>
        /// マーク列用の DataGridTemplateColumn を生成する。
        /// EPSモード / スパンツリーモードの分岐など
        /// マーク列固有のロジックを含む。
        /// </summary>
        public static DataGridTemplateColumn CreateMarkColumn(MarkColumnOptions options)
        {
            // Header holds BindingPath, but the HeaderTemplate below never binds to it and shows
            // fixed text from the options instead, so changing Header alone does not change what
            // is displayed. SortMemberPath reuses BindingPath as the sort path on the row item.
            var column = new DataGridTemplateColumn
            {
                Header = options.BindingPath,
                Width = 80,
                SortMemberPath = options.BindingPath,
            };

            // ========================================================
            // HeaderTemplate: 親ヘッダー (2行表示) + 子ヘッダー
            // ========================================================
            string headerText = "";
            // isTrRow is only set inside branches that also require IsTrLabelColumn, so the later
            // test isTrRow || IsTrLabelColumn is true exactly for TR label columns.
            bool isTrRow = false;
            // These are two keys for the shared RenderedParentHeaders set: trParent pairs the
            // parent header with TrId, and parentRow pairs it with an empty string. A null
            // ParentHeader becomes empty in both.
            var trParent = (options.ParentHeader ?? "", options.TrId);
            var parentRow = (options.ParentHeader ?? string.Empty, "");

            // With no parent header, headerText stays empty and nothing is added to the set,
            // whatever the mode.
            if (!string.IsNullOrEmpty(options.ParentHeader))
            {
                if (options.DisplayMode == VoltageDropCalculationViewModel.DisplayMode.EPS)
                {
                    // In EPS mode only the first column created under a given parent gets its
                    // text, and the key is recorded. For example, three columns under parent "A"
                    // created in that order show "A", "", "". The set must therefore be shared
                    // across all calls for one grid.
                    if (!options.RenderedParentHeaders.Contains(parentRow))
                    {
                        headerText = options.ParentHeader;
                        options.RenderedParentHeaders.Add(parentRow);
                    }
                    if (options.IsTrLabelColumn)
                    {
                        isTrRow = true;
                    }
                }
                // In SpanTree mode only TR label columns show the parent header, and they do so
                // without checking the set, so every such column under the same parent shows it.
                // The (parent, TrId) key is added but not read in this method.
                if (options.DisplayMode == VoltageDropCalculationViewModel.DisplayMode.SpanTree
                         && !string.IsNullOrEmpty(options.ParentHeader)
                         && options.IsTrLabelColumn)
                {
                    headerText = options.ParentHeader;
                    isTrRow = true;
                    options.RenderedParentHeaders.Add(trParent);
                }
            }

            // The header is a vertical stack: parent text on top, left aligned with 16 below it,
            // then the column's own Header text centered. The parent TextBlock is appended even
            // when headerText is empty, so every mark column keeps the same stack shape.
            var headerFactory = new FrameworkElementFactory(typeof(StackPanel));
            headerFactory.SetValue(StackPanel.OrientationProperty, Orientation.Vertical);
            headerFactory.SetValue(StackPanel.VerticalAlignmentProperty, VerticalAlignment.Center);

            var parentTextBlock = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            parentTextBlock.SetValue(System.Windows.Controls.TextBlock.TextProperty, headerText);
            parentTextBlock.SetValue(System.Windows.Controls.TextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
            parentTextBlock.SetValue(System.Windows.Controls.TextBlock.MarginProperty, new Thickness(0, 0, 0, 16));
            headerFactory.AppendChild(parentTextBlock);

            var headerTextBlock = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            headerTextBlock.SetValue(System.Windows.Controls.TextBlock.TextProperty, options.Header);
            headerTextBlock.SetValue(System.Windows.Controls.TextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            headerTextBlock.SetValue(System.Windows.Controls.TextBlock.MarginProperty, new Thickness(0, 0, 0, 4));
            headerFactory.AppendChild(headerTextBlock);

            // The template holds values captured at this point, so later changes to the options do
            // not alter the header.
            column.HeaderTemplate = new DataTemplate { VisualTree = headerFactory };

            // ========================================================
            // CellTemplate: 罫線・機器アイコン等
            // ========================================================
            var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));

            // 対象回路なし背景
            var backgroundBorder = new FrameworkElementFactory(typeof(Border));
            var unavailableBrush = new SolidColorBrush(Color.FromRgb(195, 195, 195));
            unavailableBrush.Freeze();
            backgroundBorder.SetValue(Border.BackgroundProperty, unavailableBrush);
            backgroundBorder.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Gainsboro);
            backgroundBorder.SetValue(System.Windows.Controls.Border.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
            backgroundBorder.SetValue(System.Windows.Controls.Border.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Stretch);
            // Hit testing is off, so the gray overlay takes no mouse input in the cell.
            backgroundBorder.SetValue(System.Windows.Controls.Border.IsHitTestVisibleProperty, false);
            // Cells[BindingPath] indexes the row's Cells with this column's BindingPath, so every
            // column reads its own cell model from the same row item. The background shows when
            // that cell's IsPjUnavailable converts to visible.
            backgroundBorder.SetBinding(System.Windows.Controls.Border.VisibilityProperty, new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsPjUnavailable")
            {
                Converter = new ObteRo.Converters.BoolToVisibilityConverter(),
            });
            // The grid defines no rows or columns, so every child fills the same area and later
            // children draw over earlier ones. The background goes first so it lies beneath all
            // lines and marks.
            grid.AppendChild(backgroundBorder);

            // TR ラベル
            if (isTrRow || options.IsTrLabelColumn)
            {
                // The TR label is built only for TR label columns, so other columns carry no TR
                // element at all. Within TR columns, visibility is decided per row.
                var trLabelBorder = new FrameworkElementFactory(typeof(Border));
                trLabelBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                trLabelBorder.SetValue(Border.BorderBrushProperty, System.Windows.Media.Brushes.Black);
                trLabelBorder.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
                trLabelBorder.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);

                var trText = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                trText.SetValue(System.Windows.Controls.TextBlock.TextProperty, "TR");
                trText.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
                trText.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                trText.SetValue(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center);
                trText.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 11d);
                trLabelBorder.AppendChild(trText);

                // The cell's IsTrLabelVisible and the row's IsTrRow and IsFooterRow reach the
                // converter as an array in this order, so reordering the bindings changes which
                // value sits at each index.
                trLabelBorder.SetBinding(Border.VisibilityProperty, new MultiBinding
                {
                    Bindings =
                    {
                        new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsTrLabelVisible"),
                        new System.Windows.Data.Binding("IsTrRow"),
                        new System.Windows.Data.Binding("IsFooterRow"),
                    },
                    Converter = new Converters.TrRowVisibleConverter(),
                });

                grid.AppendChild(trLabelBorder);
            }

            // 横線 (実線)
            var hLineFactory = new FrameworkElementFactory(typeof(Rectangle));
            // The solid horizontal line is 4 high and centered vertically. In TR columns it starts
            // 20 from the left and is 22 wide, ending at 42 like the full 42-wide line of other
            // columns, which leaves the left part to the TR label.
            hLineFactory.SetValue(FrameworkElement.HeightProperty, 4.0);
            if (isTrRow || options.IsTrLabelColumn)
            {
                hLineFactory.SetValue(FrameworkElement.WidthProperty, 22.0);
                hLineFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(20, 0, 0, 0));
            }
            else
            {
                hLineFactory.SetValue(FrameworkElement.WidthProperty, 42.0);
                hLineFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
            }
            hLineFactory.SetValue(Shape.FillProperty, System.Windows.Media.Brushes.Black);
            hLineFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            hLineFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The solid and dotted horizontal lines get the same four inputs in the same order,
            // including both IsHorizontalLineVisible and IsHorizontalDotLineVisible. Only the
            // converter differs, so each converter alone decides which of the two lines appears.
            hLineFactory.SetBinding(Shape.VisibilityProperty, new MultiBinding
            {
                Bindings =
                {
                    new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsHorizontalLineVisible"),
                    new System.Windows.Data.Binding("IsTrRow"),
                    new System.Windows.Data.Binding("IsFooterRow"),
                    new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsHorizontalDotLineVisible"),
                },
                Converter = new TrRowAndCellVisibleConverter(),
            });
            grid.AppendChild(hLineFactory);

            // 横点線
            var hDotLineFactory = new FrameworkElementFactory(typeof(Line));
            // TR行・TR列のセルでは点線の左端を 21 にする (通常は 0)
            if (isTrRow || options.IsTrLabelColumn) hDotLineFactory.SetValue(Line.X1Property, 21d);
            else hDotLineFactory.SetValue(Line.X1Property, 0d);
            // The dotted line runs along y = 0 from X1 to 42, so in TR columns it covers 21 to 42.
            // WPF dash lengths scale with StrokeThickness, so the 0.8, 0.8 dash array at thickness
            // 2.5 gives dashes and gaps of 2 each.
            hDotLineFactory.SetValue(Line.Y1Property, 0d);
            hDotLineFactory.SetValue(Line.X2Property, 42.0);
            hDotLineFactory.SetValue(Line.Y2Property, 0d);
            hDotLineFactory.SetValue(Shape.StrokeProperty, System.Windows.Media.Brushes.Black);
            hDotLineFactory.SetValue(Shape.StrokeThicknessProperty, 2.5);
            hDotLineFactory.SetValue(Shape.StrokeDashArrayProperty, new DoubleCollection { 0.8, 0.8 });
            hDotLineFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            hDotLineFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            hDotLineFactory.SetBinding(Shape.VisibilityProperty, new MultiBinding
            {
                Bindings =
                {
                    new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsHorizontalLineVisible"),
                    new System.Windows.Data.Binding("IsTrRow"),
                    new System.Windows.Data.Binding("IsFooterRow"),
                    new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsHorizontalDotLineVisible"),
                },
                Converter = new TrRowAndCellDotVisibleConverter(),
            });
            grid.AppendChild(hDotLineFactory);

            // 縦線
            var vLineFactory = new FrameworkElementFactory(typeof(Rectangle));
            // The vertical line is 4 wide and centered. VerticalAlignment and Margin go through a
            // Style rather than SetValue because a local value would outrank the style trigger
            // that must shorten the line.
            vLineFactory.SetValue(FrameworkElement.WidthProperty, 4.0);
            vLineFactory.SetValue(Shape.FillProperty, System.Windows.Media.Brushes.Black);
            vLineFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            var vLineStyle = new Style(typeof(Rectangle));
            vLineStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch));
            vLineStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
            // For cells flagged IsShortVerticalLine, the line becomes 15.2 high and top aligned.
            // In the bottom-most TR group the margin is at the bottom, so the stub starts at the
            // cell's top edge. Otherwise an 11 top margin makes it span 11 to 26.2.
            if (options.IsInBottomMostTrGroup)
            {
                var t = new DataTrigger
                {
                    Binding = new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsShortVerticalLine"),
                    Value = true,
                };
                t.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Top));
                t.Setters.Add(new Setter(FrameworkElement.HeightProperty, 15.2));
                t.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 11)));
                vLineStyle.Triggers.Add(t);
                vLineFactory.SetValue(FrameworkElement.StyleProperty, vLineStyle);
            }
            else
            {
                var t = new DataTrigger
                {
                    Binding = new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsShortVerticalLine"),
                    Value = true,
                };
                t.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Top));
                t.Setters.Add(new Setter(FrameworkElement.HeightProperty, 15.2));
                t.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 11, 0, 0)));
                vLineStyle.Triggers.Add(t);
                vLineFactory.SetValue(FrameworkElement.StyleProperty, vLineStyle);
            }
            // Visibility combines the cell's IsVerticalLineVisible, IsShortVerticalLine and
            // IsVerticalDotLineVisible with the row's IsFooterRow. The dotted vertical line below
            // gets the same inputs with a different converter.
            vLineFactory.SetBinding(Shape.VisibilityProperty, new MultiBinding
            {
                Bindings =
                {
                    new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsVerticalLineVisible"),
                    new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsShortVerticalLine"),
                    new System.Windows.Data.Binding("IsFooterRow"),
                    new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsVerticalDotLineVisible"),
                },
                Converter = new VerticalOrShortLineVisibleConverter(),
            });
            grid.AppendChild(vLineFactory);

            // 縦点線
            var vDotLineFactory = new FrameworkElementFactory(typeof(Line));
            // The dotted vertical line runs at x = 0 from y = 0 to 42, centered and top aligned.
            // StrokeThickness is set only in the style so the trigger can change it.
            vDotLineFactory.SetValue(Line.X1Property, 0d);
            vDotLineFactory.SetValue(Line.Y1Property, 0d);
            vDotLineFactory.SetValue(Line.X2Property, 0d);
            vDotLineFactory.SetValue(Line.Y2Property, 42.0);
            vDotLineFactory.SetValue(Shape.StrokeProperty, System.Windows.Media.Brushes.Black);
            vDotLineFactory.SetValue(Shape.StrokeDashArrayProperty, new DoubleCollection { 0.8, 0.8 });
            vDotLineFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            vDotLineFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            var vDotStyle = new Style(typeof(Line));
            vDotStyle.Setters.Add(new Setter(Shape.StrokeThicknessProperty, 2.5));
            vDotStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
            vDotStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top));
            vDotStyle.Setters.Add(new Setter(Shape.StrokeDashArrayProperty, new DoubleCollection { 0.8, 0.8 }));
            // Short dotted stubs get a height of 21, with the same choice of top or bottom margin
            // as the solid line. Only in the bottom-most TR group is the stroke raised from 2.5 to
            // 4, which also stretches each dash to 0.8 × 4 = 3.2.
            if (options.IsInBottomMostTrGroup)
            {
                var t = new DataTrigger
                {
                    Binding = new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsShortVerticalLine"),
                    Value = true,
                };
                t.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Top));
                t.Setters.Add(new Setter(FrameworkElement.HeightProperty, 21.0));
                t.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 11)));
                t.Setters.Add(new Setter(Shape.StrokeThicknessProperty, 4.0));
                vDotStyle.Triggers.Add(t);
            }
            else
            {
                var t = new DataTrigger
                {
                    Binding = new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsShortVerticalLine"),
                    Value = true,
                };
                t.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Top));
                t.Setters.Add(new Setter(FrameworkElement.HeightProperty, 21.0));
                t.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 11, 0, 0)));
                vDotStyle.Triggers.Add(t);
            }
            // The style is assigned after the branch, so whichever trigger variant was built takes
            // effect.
            vDotLineFactory.SetValue(FrameworkElement.StyleProperty, vDotStyle);
            vDotLineFactory.SetBinding(Shape.VisibilityProperty, new MultiBinding
            {
                Bindings =
                {
                    new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsVerticalLineVisible"),
                    new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsShortVerticalLine"),
                    new System.Windows.Data.Binding("IsFooterRow"),
                    new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsVerticalDotLineVisible"),
                },
                Converter = new VerticalOrShortDotLineVisibleConverter(),
            });
            grid.AppendChild(vDotLineFactory);

            // マーク
            var markRectFactory = new FrameworkElementFactory(typeof(Rectangle));
            // A 10 by 10 square placed 40 from the left, so it covers 40 to 50 horizontally.
            markRectFactory.SetValue(FrameworkElement.WidthProperty, 10.0);
            markRectFactory.SetValue(FrameworkElement.HeightProperty, 10.0);
            markRectFactory.SetValue(Shape.FillProperty, System.Windows.Media.Brushes.Black);
            markRectFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            markRectFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(40, 0, 0, 0));
            markRectFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            // The row's MarkColumnElementId goes through EqualsToVisibilityConverter with this
            // column's BindingPath as the parameter. The text below uses the identical binding, so
            // the square and its value appear or hide together in each column.
            markRectFactory.SetBinding(Rectangle.VisibilityProperty, new System.Windows.Data.Binding("MarkColumnElementId")
            {
                Converter = new EqualsToVisibilityConverter(),
                ConverterParameter = options.BindingPath,
            });
            grid.AppendChild(markRectFactory);

            var markTextFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            // The text comes from the row's Load.PbCapacityAf, not from the cell, and passes
            // through NaNToEmptyConverter before display.
            var powerTextBinding = new System.Windows.Data.Binding("Load.PbCapacityAf")
            {
                Converter = new NaNToEmptyConverter(),
            };
            markTextFactory.SetBinding(System.Windows.Controls.TextBlock.TextProperty, powerTextBinding);
            // Foreground is set through a style rather than locally, so the IsLoadCurrentOver
            // trigger can switch it from black to red.
            var markForegroundStyle = new Style(typeof(System.Windows.Controls.TextBlock));
            markForegroundStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, System.Windows.Media.Brushes.Black));
            var currentOverTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding("IsLoadCurrentOver"), Value = true };
            currentOverTrigger.Setters.Add(new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, System.Windows.Media.Brushes.Red));
            markForegroundStyle.Triggers.Add(currentOverTrigger);
            markTextFactory.SetValue(FrameworkElement.StyleProperty, markForegroundStyle);
            markTextFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            markTextFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The left margin of 55 places the text 5 past the square's right edge at 50 (40 +
            // 10).
            markTextFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(55, 0, 0, 0));
            markTextFactory.SetValue(FrameworkElement.MinWidthProperty, 20.0);
            markTextFactory.SetBinding(System.Windows.Controls.TextBlock.VisibilityProperty, new System.Windows.Data.Binding("MarkColumnElementId")
            {
                Converter = new EqualsToVisibilityConverter(),
                ConverterParameter = options.BindingPath,
            });
            grid.AppendChild(markTextFactory);

            // 給電箱チェックボックス代替ボックス
            var feedInBoxFactory = new FrameworkElementFactory(typeof(Border));
            // A 12-wide white box with a black outline, centered and stretched to the cell height.
            // It is appended after the 4-wide centered vertical lines, so it covers them wherever
            // it shows.
            feedInBoxFactory.SetValue(FrameworkElement.WidthProperty, 12.0);
            feedInBoxFactory.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.White);
            feedInBoxFactory.SetValue(Border.BorderBrushProperty, System.Windows.Media.Brushes.Black);
            feedInBoxFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            feedInBoxFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            feedInBoxFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            // Visibility uses a MultiBinding whose only input is the cell's IsFeedInBoxVisible,
            // converted by AndAlsoVisibilityConverter.
            feedInBoxFactory.SetBinding(UIElement.VisibilityProperty, new MultiBinding
            {
                Bindings =
                {
                    new System.Windows.Data.Binding($"Cells[{options.BindingPath}].IsFeedInBoxVisible"),
                },
                Converter = new AndAlsoVisibilityConverter(),
            });
            grid.AppendChild(feedInBoxFactory);

            // Every element above is a FrameworkElementFactory, so each cell gets its own copy of
            // the tree. The converter instances and brushes created here are shared by all cells
            // of the column.
            column.CellTemplate = new DataTemplate { VisualTree = grid };
            // FindResource searches upward from ResourceScope and throws if HighlightableCellStyle
            // is not found. ResourceScope must therefore be an element whose own resources or
            // ancestors define that key.
            column.CellStyle = (Style)options.ResourceScope.FindResource("HighlightableCellStyle");

            return column;
        }
    }
}
