/*
 * Builds, in code, the columns of a main voltage-drop DataGrid and of a footer DataGrid that
 * mirrors it column for column. BuildMainAndFooterColumns first fills the main grid with four
 * fixed load columns and then one template column for each child with a start terminal part, taken
 * from each view-model parent group. It then walks the finished main grid to create the footer
 * columns, so the main grid must be built first. TR groups from the view model's system diagram
 * builder drive both halves. In the main grid they decide which column carries a TR label and
 * whether it lies in a bottom-most TR group. In the footer, consecutive columns of the same TR
 * become one bordered span whose value shows only in its last column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ObteRo.Converters;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.ViewModel;

namespace ObteRo.View.VoltageDropCalculation
{
    /// <summary>
    /// 構内電圧降下計算のDataGrid列を動的に構築するBuilderクラス
    /// </summary>
    public static class VoltageDropColumnBuilder
    {
        /// <summary>
        /// メインDataGridの列を構築する
        /// </summary>
        /// <param name="grid">メインデータグリッド</param>
        /// <param name="viewModel">ビューモデル</param>
        private static void BuildMainColumns(DataGrid grid, VoltageDropCalculationViewModel viewModel)
        {
            // Clearing first makes the build repeatable: a second call replaces the columns
            // instead of appending another set after the old ones.
            grid.Columns.Clear();
            grid.GridLinesVisibility = DataGridGridLinesVisibility.None;

            // These services are read here only to compute keys, system names and label flags for
            // the dynamic columns.
            var systemBuilder = viewModel.SystemDiagramBuilder;
            var trProvider = viewModel.TrDefinitionProvider;
            var terminalPartProvider = viewModel.TerminalPartProvider;

            // --- 固定列 ---
            AddFixedColumns(grid);

            // --- 動的ヘッダー列 ---
            var renderedParentHeaders = new HashSet<(string headerGroup, string trId)>();
            // renderedParentHeaders and trLabelAssigned live for the whole loop below and are
            // mutated by DetermineTrLabelColumn, so a pair added for one column stays seen by
            // every later column.
            var trLabelAssigned = new HashSet<(string headerGroup, string trId)>();
            // Keyed by group header plus the TrId resolved through GetTrIdFromGroup, not by
            // GroupId; ToDictionary throws ArgumentException if two groups yield the same pair,
            // e.g. two groups with the same header that both resolve to "<Unknown>".
            var trGroupKeyToSystems = systemBuilder
                .BuildTrGroups()
                .ToDictionary(
                    g => (g.GroupHeader, GetTrIdFromGroup(trProvider, g, terminalPartProvider)),
                    g => g.Children);

            // Unlike the map above, this key is header plus GroupId, the same shape as
            // BottomMostTrGroupKeys; a child listed under two groups makes ToDictionary throw.
            var childToTrGroupKey = systemBuilder.BuildTrGroups()
                .SelectMany(g => g.Children.Select(c => (ElementId: c, TrKey: (g.GroupHeader, g.GroupId))))
                .ToDictionary(x => x.ElementId, x => x.TrKey);

            // Only start terminal parts with an ElementId are kept; when SystemNumber is null the
            // ElementId text becomes the column header, and a repeated ElementId makes
            // ToDictionary throw.
            var trDefinitions = trProvider.GetTrDefinitions();
            var systemNumbers = terminalPartProvider
                .GetStartTerminalPartsOnly(trDefinitions)
                .Where(part => part.ElementId != null)
                .ToDictionary(part => part.ElementId!, part => part.SystemNumber ?? part.ElementId.ToString());

            // Columns are added in ParentGroups order, then child order, and the footer later
            // groups runs of equal TR in exactly this order.
            foreach (var group in viewModel.ParentGroups)
            {
                // Children without a start terminal part get no column, which also guarantees the
                // systemNumbers indexer below cannot miss.
                var validChildren = group.Children.Where(systemNumbers.ContainsKey).ToList();

                foreach (var child in validChildren)
                {
                    // The TrId depends only on the group, so every child of one group gets the
                    // same value; together with GroupHeader it is the key DetermineTrLabelColumn
                    // uses in SameTrLinked mode.
                    var trIdForGroup = GetTrIdFromGroup(trProvider, group, terminalPartProvider);
                    var systemName = systemNumbers[child];

                    // TR名ラベル表示を決定
                    var showTrLabel = DetermineTrLabelColumn(new TrLabelContext(
                        viewModel, group.GroupHeader, trIdForGroup, child,
                        renderedParentHeaders, trGroupKeyToSystems, trLabelAssigned));

                    // True only when the child belongs to a TR group with a non-null GroupId and
                    // that (header, GroupId) pair is listed as bottom-most; a child with no group
                    // entry is treated as not bottom-most.
                    var isInBottomMostTrGroup = childToTrGroupKey.TryGetValue(child, out var trKey)
                        && trKey.GroupId != null && viewModel.BottomMostTrGroupKeys.Contains((trKey.GroupHeader, trKey.GroupId));

                    // RenderedParentHeaders is the same set DetermineTrLabelColumn may have just
                    // added to, so in SameTrLinked mode it already holds this column's pair when
                    // the factory receives it.
                    var markColumn = CreateMarkColumn(new MarkColumnOptions
                    {
                        Header = systemName,
                        BindingPath = child.ToString(),
                        ParentHeader = group.GroupHeader,
                        TrId = trIdForGroup,
                        RenderedParentHeaders = renderedParentHeaders,
                        ResourceScope = grid,
                        DisplayMode = viewModel.CurrentDisplayMode,
                        IsTrLabelColumn = showTrLabel,
                        IsInBottomMostTrGroup = isInBottomMostTrGroup
                    });

                    // Dynamic columns follow the four fixed columns, so they start at index 4.
                    grid.Columns.Add(markColumn);
                }
            }
        }

        /// <summary>
        /// 固定列を追加する
        /// </summary>
        /// <param name="grid">データグリッド</param>
        private static void AddFixedColumns(DataGrid grid)
        {
            // Order of the fixed columns matters because the footer mirrors by index: index 0
            // shows the row name and index 3 gets the right-border style. These three-argument
            // calls bind to the CreateColumn overload without optional parameters, giving width 50
            // for フロア and 70 otherwise.
            grid.Columns.Add(CreateColumn("フロア", "DisplayFloorName", grid));
            grid.Columns.Add(CreateColumn("負荷名称", "Load.LoadName", grid));
            // The digit count reaches LoadCapacityDisplayConverter as the string "1".
            grid.Columns.Add(CreateLoadCapacityColumn(grid, digits: 1)); // 小数第1位で丸める
            // Passing a converter selects the second CreateColumn overload, so this column is 55
            // wide and its value goes through NaNToEmptyConverter with parameter "2".
            grid.Columns.Add(CreateColumn("亘長\n(m)", "Load.RouteLength", grid, new NaNToEmptyConverter(), "2"));
        }

        /// <summary>
        /// 配線グループからトランスフォーマーIDを取得する
        /// </summary>
        /// <param name="trProvider">TR定義プロバイダ</param>
        /// <param name="group">配線グループ</param>
        /// <param name="terminalPartProvider">端末部品取得サービス</param>
        /// <returns>トランスフォーマーID</returns>
        private static string GetTrIdFromGroup(ITrDefinitionProvider trProvider, ParentColumnGroup group, ITerminalPartProvider terminalPartProvider)
        {
            // A null provider or a null definition list yields the "<Unknown>" marker, the same
            // value returned when no TR matches.
            if (trProvider?.GetTrDefinitions() == null) return "<Unknown>";

            // Start parts for all TRs are fetched once and then filtered per TR inside the loop.
            var allTrParts = terminalPartProvider.GetStartTerminalPartsOnly(trProvider!.GetTrDefinitions());
            foreach (var tr in trProvider.GetTrDefinitions())
            {
                // The query is lazy, so it is re-evaluated against allTrParts for each TR and
                // stops at the first hit in Any.
                var childrenUnderTr = allTrParts
                    .Where(p => p.GroupName == tr.TrName && p.ElementId != null)
                    .Select(p => p.ElementId!);

                // Both conditions must hold: e.g. a group headed "TR1" with children {A, B}
                // matches a TR named "TR1" only if some start part grouped under "TR1" has
                // ElementId A or B; the first such TR wins.
                if (tr.TrName == group.GroupHeader && childrenUnderTr.Any(group.Children.Contains))
                {
                    return tr.TrId;
                }
            }
            return "<Unknown>";
        }

        /// <summary>
        /// 固定列を作成する共通処理
        /// </summary>
        /// <param name="header">列ヘッダー名</param>
        /// <param name="bindingPath">バインディングパス</param>
        /// <returns>DataGridTextColumnインスタンス</returns>
        private static DataGridTextColumn CreateColumn(
        string header,
        string bindingPath,
        FrameworkElement resourceScope)
        {
            // Width is 50 only for the header フロア and 70 for every other header passed to this
            // overload.
            var column = new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(bindingPath),
                IsReadOnly = true,
                Width = header.Equals("フロア") ? 50 : 70,
                ElementStyle = new System.Windows.Style(typeof(TextBlock))
                {
                    Setters =
                    {
                        new Setter(TextBlock.PaddingProperty, new Thickness(4)),
                        new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                        new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                        new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center)
                    }
                }
            };

            // ヘッダーに改行が含まれていれば HeaderTemplate を設定
            if (header.Contains('\n'))
            {
                // Only the first two lines are shown; for a header such as "a\nb\nc" Split gives
                // three parts and "c" is dropped.
                var parts = header.Split('\n');
                var line1 = parts[0];
                var line2 = parts.Length > 1 ? parts[1] : "";

                // The factory describes the header's visual tree once; WPF builds a separate
                // StackPanel with two centered TextBlocks from it for each header it renders.
                var factory = new FrameworkElementFactory(typeof(StackPanel));
                factory.SetValue(StackPanel.OrientationProperty, Orientation.Vertical);
                factory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                factory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

                var top = new FrameworkElementFactory(typeof(TextBlock));
                top.SetValue(TextBlock.TextProperty, line1);
                top.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
                top.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                top.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                factory.AppendChild(top);

                var bottom = new FrameworkElementFactory(typeof(TextBlock));
                bottom.SetValue(TextBlock.TextProperty, line2);
                // The 2-unit top margin separates the second header line from the first.
                bottom.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 0));
                bottom.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
                bottom.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                bottom.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                factory.AppendChild(bottom);

                column.HeaderTemplate = new DataTemplate { VisualTree = factory };
            }

            // TryFindResource searches from the grid upward and then application resources,
            // returning null when the key is absent, so the column then keeps the default cell
            // style.
            var unmarkedStyle = resourceScope.TryFindResource("UnmarkedCellStyle") as System.Windows.Style;
            if (unmarkedStyle != null)
            {
                column.CellStyle = unmarkedStyle;
            }

            return column;
        }

        /// <summary>
        /// 固定列を作成する共通処理
        /// </summary>
        /// <param name="header">列ヘッダー名</param>
        /// <param name="bindingPath">バインディングパス</param>
        /// <returns>DataGridTextColumnインスタンス</returns>
        private static DataGridTextColumn CreateColumn(
            string header,
            string bindingPath,
            FrameworkElement resourceScope,
            IValueConverter converter = null,
            string converterParameter = null)
        {
            // With a null converter the binding shows the raw property value.
            var binding = new Binding(bindingPath)
            {
                Converter = converter
            };

            // The parameter is set only when non-empty, so a null or "" argument leaves
            // ConverterParameter unset.
            if (!string.IsNullOrEmpty(converterParameter))
                binding.ConverterParameter = converterParameter;

            // This overload uses a fixed width of 55 whatever the header.
            var column = new DataGridTextColumn
            {
                Header = header,
                Binding = binding,
                IsReadOnly = true,
                Width = 55,
                ElementStyle = new System.Windows.Style(typeof(TextBlock))
                {
                    Setters =
                        {
                            new Setter(TextBlock.PaddingProperty, new Thickness(4)),
                            new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                            new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                            new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center)
                        }
                }
            };

            var unmarkedStyle = resourceScope.TryFindResource("UnmarkedCellStyle") as System.Windows.Style;
            if (unmarkedStyle != null)
            {
                column.CellStyle = unmarkedStyle;
            }

            return column;
        }
        /// <summary>
        /// 負荷容量列を作成する
        /// </summary>
        /// <param name="resourceScope">スタイルリソース取得元のコントロール</param>
        /// <param name="digits">共通丸め桁数</param>
        /// <returns>生成されたDataGridTextColumn</returns>
        private static DataGridTextColumn CreateLoadCapacityColumn(
            FrameworkElement resourceScope,
            int digits = 1)
        {
            // Capacity and PowerCapacity are combined by LoadCapacityDisplayConverter, which also
            // receives the rounding digits as a string.
            var multiBinding = new MultiBinding
            {
                Converter = new LoadCapacityDisplayConverter(),
                ConverterParameter = digits.ToString()
            };

            multiBinding.Bindings.Add(new Binding("Load.Capacity"));
            multiBinding.Bindings.Add(new Binding("Load.PowerCapacity"));

            // 無効値（IsLoadCapacityInvalid）をよりわかりやすく視認できるように薄いピンク色を採用
            var invalidBackgroundBrush = new SolidColorBrush(Color.FromRgb(250, 184, 184));
            // A frozen brush can no longer change, which lets the single instance be shared by
            // every cell that applies this style.
            invalidBackgroundBrush.Freeze();

            var style = new System.Windows.Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(4)));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
            // Stretch makes the TextBlock fill the cell's width, so the invalid-value background
            // covers the cell rather than only the width of the text.
            style.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));

            // The trigger binds against the row item, so the pink background appears only for rows
            // whose IsLoadCapacityInvalid is true.
            var dataTrigger = new DataTrigger
            {
                Binding = new Binding("IsLoadCapacityInvalid"),
                Value = true
            };
            dataTrigger.Setters.Add(new Setter(TextBlock.BackgroundProperty, invalidBackgroundBrush));
            style.Triggers.Add(dataTrigger);

            var column = new DataGridTextColumn
            {
                Header = "負荷容量",
                Binding = multiBinding,
                IsReadOnly = true,
                Width = 60,
                ElementStyle = style
            };

            // Same optional UnmarkedCellStyle lookup as the other fixed columns.
            var unmarkedStyle2 = resourceScope.TryFindResource("UnmarkedCellStyle") as System.Windows.Style;
            if (unmarkedStyle2 != null)
            {
                column.CellStyle = unmarkedStyle2;
            }

            return column;
        }

        /// <summary>
        /// マーク付き列を作成する
        /// </summary>
        /// <param name="options">列作成オプション</param>
        /// <returns>DataGridTemplateColumnインスタンス</returns>
        private static DataGridTemplateColumn CreateMarkColumn(MarkColumnOptions options)
        {
            // 動的生成処理を専用クラスに委譲する
            return VoltageDropCellTemplateFactory.CreateMarkColumn(options);
        }

        /// <summary>
        /// フッターDataGridの列を構築する
        /// </summary>
        /// <param name="footerGrid">フッター用データグリッド</param>
        /// <param name="mainGrid">メインデータグリッド</param>
        /// <param name="dynamicColumns">動的列キー一覧</param>
        /// <param name="trGroups">トランスフォーマーグループ</param>
        private static void BuildFooterColumns(
            DataGrid footerGrid,
            DataGrid mainGrid,
            List<string> dynamicColumns,
            IEnumerable<ParentColumnGroup> trGroups)
        {
            // Collects the keys of the main grid's template columns in display order, skipping
            // those with an empty SortMemberPath and those not listed in dynamicColumns.
            var displayedDynamicColumns = mainGrid.Columns
                .OfType<DataGridTemplateColumn>()
                .Select(column => column.SortMemberPath ?? string.Empty)
                .Where(elementId => !string.IsNullOrEmpty(elementId) && dynamicColumns.Contains(elementId))
                .Select(elementId => elementId)
                .ToList();

            // Merge information is computed from the displayed order, so it reflects how columns
            // actually sit side by side.
            var trColumnRenderInfo = ComputeTrColumnRenderInfo(displayedDynamicColumns, trGroups);

            footerGrid.Columns.Clear();
            // One footer column is created for each main column at the same index, which keeps the
            // footer aligned with the main grid column for column.
            for (int i = 0; i < mainGrid.Columns.Count; i++)
            {
                var mainColumn = mainGrid.Columns[i];
                if (mainColumn is DataGridTextColumn fixedColumn)
                {
                    // The first fixed footer column is 115 wide and the rest 40;
                    // GetFooterCellStyle picks MergedFooterCellStyle_Middle for indices 0 to 2,
                    // _RightBorder for index 3 and _Normal beyond.
                    var footerFixedColumn = new DataGridTextColumn
                    {
                        Header = fixedColumn.Header,
                        Width = i == 0 ? 115 : 40,
                        ElementStyle = new System.Windows.Style(typeof(TextBlock))
                        {
                            Setters =
                            {
                                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left),
                                new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center),
                                new Setter(TextBlock.BackgroundProperty, Brushes.Transparent),
                                new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap),
                                new Setter(TextBlock.PaddingProperty, new Thickness(6, 0, 6, 0))
                            }
                        }, // FooterCellStyle を解決した結果を設定
                        CellStyle = GetFooterCellStyle(i, footerGrid),
                        IsReadOnly = true
                    };

                    // Only the first column shows the row label; the other fixed columns bind once
                    // to a constant empty string, so they stay blank on every footer row.
                    if (i == 0)
                    {
                        // 先頭列：行名を表示
                        footerFixedColumn.Binding = new Binding("Footer.RowName")
                        {
                            Converter = new FooterRowNameToLabelConverter()
                        };
                    }
                    else
                    {
                        // その他の固定列は空表示
                        footerFixedColumn.Binding = new Binding { Source = "", Mode = BindingMode.OneTime };
                    }

                    footerGrid.Columns.Add(footerFixedColumn);
                }
                else if (mainColumn is DataGridTemplateColumn templateColumn)
                {
                    // ✅ テンプレート列の場合
                    var footerTemplateColumn = new DataGridTemplateColumn
                    {
                        Header = templateColumn.Header,
                        CellTemplate = templateColumn.CellTemplate,
                        Width = templateColumn.Width,
                        CellStyle = footerGrid?.TryFindResource("MergedFooterCellStyle_NoBorder") as System.Windows.Style
                    };

                    var sortMemberPath = templateColumn.SortMemberPath;
                    // A key with no render info, such as a column whose element is in no TR group,
                    // falls back to a standalone cell: Single position, value visible, group size
                    // 1.
                    if (!string.IsNullOrEmpty(sortMemberPath) && dynamicColumns.Contains(sortMemberPath))
                    {
                        // システム列部分のフッター表示を設定
                        var columnInfo = trColumnRenderInfo.TryGetValue(sortMemberPath, out var renderInfo)
                            ? renderInfo
                            : new TrColumnRenderInfo(TrMergePosition.Single, true, 1);

                        // FooterCells is indexed by the column's key string, and the row name is
                        // passed alongside it for FooterRowCellConverter.
                        var bindingCells = new MultiBinding
                        {
                            Converter = new FooterRowCellConverter(),
                        };
                        bindingCells.Bindings.Add(new Binding($"Footer.FooterCells[{sortMemberPath}]"));
                        bindingCells.Bindings.Add(new Binding("Footer.RowName"));

                        // The merge position reaches the border converter as its parameter, while
                        // the row name is the bound value.
                        var borderThickness = new MultiBinding
                        {
                            Converter = new TrMergePositionToBorderConverter(),
                            ConverterParameter = columnInfo.MergePosition
                        };
                        borderThickness.Bindings.Add(new Binding("Footer.RowName"));

                        // Each footer cell is a gray-bordered, transparent Border whose thickness
                        // comes from the merge position, wrapping one TextBlock.
                        var factory = new FrameworkElementFactory(typeof(Border));
                        factory.SetValue(Border.BorderBrushProperty, Brushes.Gray);
                        factory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                        factory.SetBinding(Border.BorderThicknessProperty, borderThickness);

                        // システム列のセル幅を反映し、後続セルを想定幅分だけ左シフトする
                        var trMarginMultiBinding = new MultiBinding
                        {
                            Converter = new GroupSizeToNegativeMarginConverter(),
                            ConverterParameter = columnInfo.GroupSize
                        };
                        // Binding to this footer column's own ActualWidth lets the margin follow
                        // width changes. GroupSize is 0 for hidden cells and the run length for
                        // the last cell, e.g. 3 for a run of three.
                        trMarginMultiBinding.Bindings.Add(new Binding("Footer.RowName"));
                        trMarginMultiBinding.Bindings.Add(new Binding("ActualWidth") { Source = footerTemplateColumn });
                        factory.SetBinding(FrameworkElement.MarginProperty, trMarginMultiBinding);

                        // The same value TextBlock is placed in every column of a run; only its
                        // visibility decides whether it shows.
                        var textBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
                        textBlockFactory.SetBinding(TextBlock.TextProperty, bindingCells);
                        textBlockFactory.SetValue(TextBlock.PaddingProperty, new Thickness(6, 0, 6, 0));
                        textBlockFactory.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
                        textBlockFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
                        textBlockFactory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
                        // 重要: 同一TRグループ内では最後の列のTextBlockのみ表示
                        textBlockFactory.SetBinding(FrameworkElement.VisibilityProperty, new Binding("Footer.RowName")
                        {
                            Converter = new FooterRowNameVisibilityConverter(),
                            ConverterParameter = columnInfo.IsValueVisible
                        });

                        factory.AppendChild(textBlockFactory);
                        // This replaces the CellTemplate copied from the main column, so footer
                        // cells never reuse the main grid's cell template.
                        footerTemplateColumn.CellTemplate = new DataTemplate { VisualTree = factory };
                    }
                    else
                    {
                        // その他の列は空表示
                        var emptyFactory = new FrameworkElementFactory(typeof(TextBlock));
                        // Template columns outside dynamicColumns get a blank TextBlock so their
                        // footer cells stay empty.
                        footerTemplateColumn.CellTemplate = new DataTemplate { VisualTree = emptyFactory };
                    }

                    footerGrid.Columns.Add(footerTemplateColumn);
                }
            }
        }

        /// <summary>
        /// フッターセルのスタイルを取得する
        /// </summary>
        private static System.Windows.Style? GetFooterCellStyle(int columnIndex, FrameworkElement resourceScope)
        {
            // 左から 1:フロア, 2:負荷名称, 3:負荷容量, 4:亘長 でマージン線
            var styleKey = columnIndex switch
            {
                var i when i >= 0 && i <= 2 => "MergedFooterCellStyle_Middle",
                3 => "MergedFooterCellStyle_RightBorder",
                _ => "MergedFooterCellStyle_Normal"
            };

            // リソースからスタイルを再取得して返す
            return resourceScope.TryFindResource(styleKey) as System.Windows.Style;
        }
        /// <summary>
        /// データグリッドにヘッダーと行を挿入する
        /// </summary>
        /// <param name="mainGrid">メインデータグリッド</param>
        /// <param name="footerGrid">フッター用データグリッド</param>
        /// <param name="vm">ビューモデル</param>
        public static void BuildMainAndFooterColumns(DataGrid mainGrid, DataGrid footerGrid, VoltageDropCalculationViewModel vm)
        {
            // The main grid must be built first, because BuildFooterColumns reads mainGrid.Columns
            // to decide what the footer contains.
            BuildMainColumns(mainGrid, vm);
            // FooterSystemIds acts as the list of column keys that get footer values.
            BuildFooterColumns(footerGrid, mainGrid, vm.FooterSystemIds, vm.SystemDiagramBuilder.BuildTrGroups());
        }

        /// <summary>
        /// Bundles the arguments of DetermineTrLabelColumn; the sets and dictionary are held by
        /// reference, so changes made through it are seen by the caller's later iterations.
        /// </summary>
        private class TrLabelContext
        {
            public TrLabelContext(
                VoltageDropCalculationViewModel viewModel,
                string groupHeader,
                string trId,
                Autodesk.Revit.DB.ElementId child,
                HashSet<(string headerGroup, string trId)> renderedParentHeaders,
                Dictionary<(string headerGroup, string trId), List<Autodesk.Revit.DB.ElementId>> trGroupKeyToSystems,
                HashSet<(string headerGroup, string trId)> trLabelAssigned)
            {
                // Every reference argument except child is rejected when null with
                // ArgumentNullException.
                ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
                GroupHeader = groupHeader ?? throw new ArgumentNullException(nameof(groupHeader));
                TrId = trId ?? throw new ArgumentNullException(nameof(trId));
                Child = child;
                RenderedParentHeaders = renderedParentHeaders ?? throw new ArgumentNullException(nameof(renderedParentHeaders));
                TrGroupKeyToSystems = trGroupKeyToSystems ?? throw new ArgumentNullException(nameof(trGroupKeyToSystems));
                TrLabelAssigned = trLabelAssigned ?? throw new ArgumentNullException(nameof(trLabelAssigned));
            }

            public VoltageDropCalculationViewModel ViewModel { get; }
            public string GroupHeader { get; }
            public string TrId { get; }
            public Autodesk.Revit.DB.ElementId Child { get; }
            public HashSet<(string headerGroup, string trId)> RenderedParentHeaders { get; }
            public Dictionary<(string headerGroup, string trId), List<Autodesk.Revit.DB.ElementId>> TrGroupKeyToSystems { get; }
            public HashSet<(string headerGroup, string trId)> TrLabelAssigned { get; }
        }

        /// <summary>
        /// TRグループ内での系統名表示位置および名残表示フラグを保持
        /// </summary>
        private readonly record struct TrColumnRenderInfo(
            TrMergePosition MergePosition,
            bool IsValueVisible,
            int GroupSize);

        /// <summary>
        /// TRラベル列かどうかを判定する（DisplayModeによって切り替え）
        /// </summary>
        private static bool DetermineTrLabelColumn(TrLabelContext context)
        {
            // In SameTrLinked mode HashSet.Add returns true only the first time a (header, TrId)
            // pair is seen, so only the first column of each pair is labelled.
            if (context.ViewModel.CurrentDisplayMode == VoltageDropCalculationViewModel.DisplayMode.SameTrLinked)
                return context.RenderedParentHeaders.Add((context.GroupHeader, context.TrId));

            // In other modes the first TR group key, in dictionary enumeration order, that is not
            // yet labelled and contains the child is claimed.
            foreach (var (trKey, systems) in context.TrGroupKeyToSystems)
            {
                var (headerGroup, groupId) = trKey;
                // E.g. with TR1 holding {A, B}: A claims TR1 and returns true, then B finds TR1
                // already assigned and, if in no other group, returns false.
                if (!context.TrLabelAssigned.Contains((headerGroup, groupId)) && systems.Contains(context.Child))
                {
                    context.TrLabelAssigned.Add((headerGroup, groupId));
                    return true;
                }
            }

            // False when every group containing the child is already labelled or no group contains
            // it.
            return false;
        }

        /// <summary>
        /// 連続する同名TR系統列をグループ化し、各列の表示属性を算出する
        /// </summary>
        private static Dictionary<string, TrColumnRenderInfo> ComputeTrColumnRenderInfo(
            IReadOnlyList<string> displayedDynamicColumns,
            IEnumerable<ParentColumnGroup> trGroups)
        {
            // Keys are column key strings; a column missing from the result is handled by the
            // caller's standalone fallback.
            var result = new Dictionary<string, TrColumnRenderInfo>();

            // Each element's text maps to "header|GroupId", with a null GroupId written as empty;
            // an element listed under two groups makes ToDictionary throw.
            var keyToGroupKey = trGroups
                .SelectMany(group => group.Children.Select(child => new
                {
                    ElementId = child.ToString(),
                    GroupKey = $"{group.GroupHeader}|{group.GroupId ?? string.Empty}"
                }))
                .ToDictionary(x => x.ElementId, x => x.GroupKey);

            // 同名TR系統が連続して出てくる区間でグループ化する
            var groupedSystems = new List<List<string>>();

            // Builds runs of consecutive displayed columns that share a group key.
            foreach (var columnKey in displayedDynamicColumns)
            {
                // Columns in no group are skipped and do not break a run: A(TR1), X(none), B(TR1)
                // still puts A and B in one run.
                if (!keyToGroupKey.TryGetValue(columnKey, out var currentGroupKey))
                    continue;

                if (groupedSystems.Count == 0)
                {
                    // The first grouped column opens the first run.
                    groupedSystems.Add([columnKey]);
                    continue;
                }

                var currentGroup = groupedSystems[^1];
                var previousKey = currentGroup[^1];
                // Comparing with the last column of the current run decides whether the run
                // continues or a new one starts.
                if (keyToGroupKey[previousKey] == currentGroupKey)
                {
                    currentGroup.Add(columnKey);
                }
                else
                {
                    groupedSystems.Add([columnKey]);
                }
            }

            // 各列に MergePosition / IsValueVisible / GroupSize を割り当てる
            foreach (var trColumns in groupedSystems)
            {
                // E.g. a run [A, B, C] gives A First, B Middle, C Last; a run of two gives First
                // and Last; a run of one gives Single.
                var groupCount = trColumns.Count;
                for (int i = 0; i < groupCount; i++)
                {
                    var mergePosition = groupCount == 1
                        ? TrMergePosition.Single
                        : i == 0
                            ? TrMergePosition.First
                            : i == groupCount - 1 ? TrMergePosition.Last : TrMergePosition.Middle;

                    // Only the last column of a run, or a lone column, shows its value, and only
                    // that column carries the run length as GroupSize; the others get 0.
                    var isValueVisible = groupCount == 1 || i == groupCount - 1;
                    var groupSize = isValueVisible ? groupCount : 0;
                    result[trColumns[i]] = new TrColumnRenderInfo(mergePosition, isValueVisible, groupSize);
                }
            }

            return result;
        }
    }
}
