/*
 * Wraps a left and a right DataGrid plus an ordered, keyed list of template columns, and gives
 * callers one place to refresh item views, set or clear the left selection, step system columns
 * between visible and collapsed, and set the right grid's edit flag. The column list is kept as
 * passed, so visibility changes made here act on the same column objects the grid displays, and
 * visibility is re-read on each query. Columns are revealed from the left by scanning the full
 * list and hidden from the right through GetVisibleSystemColumns, so a run of visible columns
 * starting at the left stays unbroken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.View.EPSAutoModeling;

/// <summary>
/// 左右 DataGrid の更新調整を担当する協調オブジェクト。
/// </summary>
/// <remarks>
/// View 層から DataGrid 固有の操作をまとめ、契約に記載された更新責務を一箇所へ集約する。
/// </remarks>
internal sealed class EpsAutoModelingGridCoordinator
{
    /// <summary>
    /// 左グリッドを保持する。
    /// </summary>
    private readonly DataGrid _leftDataGrid;

    /// <summary>
    /// 右グリッドを保持する。
    /// </summary>
    private readonly DataGrid _rightDataGrid;

    /// <summary>
    /// 系統列の表示切り替え対象を保持する。
    /// </summary>
    private readonly IReadOnlyList<(string ColumnKey, DataGridTemplateColumn Column)> _systemColumns;

    /// <summary>
    /// 必要な依存関係を初期化する。
    /// </summary>
    /// <param name="leftDataGrid">左グリッド。</param>
    /// <param name="rightDataGrid">右グリッド。</param>
    /// <param name="systemColumns">系統列の公開契約。</param>
    public EpsAutoModelingGridCoordinator(
        DataGrid leftDataGrid,
        DataGrid rightDataGrid,
        IReadOnlyList<(string ColumnKey, DataGridTemplateColumn Column)> systemColumns)
    {
        // All three dependencies are required and checked once here, so the other methods use them
        // without null checks.
        _leftDataGrid = leftDataGrid ?? throw new ArgumentNullException(nameof(leftDataGrid));
        _rightDataGrid = rightDataGrid ?? throw new ArgumentNullException(nameof(rightDataGrid));
        _systemColumns = systemColumns ?? throw new ArgumentNullException(nameof(systemColumns));
    }

    /// <summary>
    /// 更新対象に応じてビューを再同期する。
    /// </summary>
    /// <param name="target">再表示対象。</param>
    public void Refresh(EpsAutoModelingViewRefreshTarget target)
    {
        // Any value other than LeftOnly and RightOnly refreshes both grids, so an unexpected
        // target errs toward a full refresh.
        switch (target)
        {
            case EpsAutoModelingViewRefreshTarget.LeftOnly:
                _leftDataGrid.Items.Refresh();
                break;
            case EpsAutoModelingViewRefreshTarget.RightOnly:
                _rightDataGrid.Items.Refresh();
                break;
            default:
                _leftDataGrid.Items.Refresh();
                _rightDataGrid.Items.Refresh();
                break;
        }
    }

    /// <summary>
    /// 右側の詳細行だけを先行更新する。
    /// </summary>
    public void RefreshRightDetailRows()
    {
        // Has the same effect as Refresh with RightOnly: Items.Refresh regenerates the right
        // grid's item view so row content is read again.
        _rightDataGrid.Items.Refresh();
    }

    /// <summary>
    /// 左グリッドの選択を解除する。
    /// </summary>
    public void ClearLeftSelection()
    {
        // Clears both the selected cells and the current cell before dropping keyboard focus, so a
        // selection context built afterwards from SelectedCells or CurrentCell finds nothing on
        // the left grid.
        _leftDataGrid.UnselectAllCells();
        _leftDataGrid.CurrentCell = new DataGridCellInfo();
        Keyboard.ClearFocus();
    }

    /// <summary>
    /// 列キーと行モデルから左グリッドのセルを直接選択する。
    /// </summary>
    /// <param name="row">対象行モデル。</param>
    /// <param name="columnKey">対象列キー。</param>
    public void SelectLeftCell(EPSAutoModelingRowModel row, string columnKey)
    {
        ArgumentNullException.ThrowIfNull(row);

        // The key is matched ordinally and case-sensitively; a null key or one not in the list
        // yields null, and the method returns without touching the selection.
        DataGridColumn? column = _systemColumns
            .Where(item => string.Equals(item.ColumnKey, columnKey, StringComparison.Ordinal))
            .Select(item => (DataGridColumn)item.Column)
            .FirstOrDefault();

        if (column == null)
        {
            return;
        }

        // The old selection is cleared first so the grid ends with exactly this one selected cell,
        // which is also the current cell; the grid then scrolls it into view.
        _leftDataGrid.UnselectAllCells();
        _leftDataGrid.CurrentCell = new DataGridCellInfo(row, column);
        _leftDataGrid.SelectedCells.Add(new DataGridCellInfo(row, column));
        _leftDataGrid.ScrollIntoView(row, column);
    }

    /// <summary>
    /// 現在表示中の系統列を取得する。
    /// </summary>
    /// <returns>左から順に並んだ表示中の系統列。</returns>
    public IReadOnlyList<(string ColumnKey, DataGridTemplateColumn Column)> GetVisibleSystemColumns()
    {
        // The filtered columns are copied into a new list, so the result is a left-to-right
        // snapshot that later visibility changes do not alter.
        List<(string ColumnKey, DataGridTemplateColumn Column)> visibleColumns = [];
        visibleColumns.AddRange(_systemColumns.Where(item => item.Column.Visibility == Visibility.Visible));

        return visibleColumns.AsReadOnly();
    }

    /// <summary>
    /// 全系統列の契約を取得する。
    /// </summary>
    /// <returns>左から順に並んだ系統列。</returns>
    public IReadOnlyList<(string ColumnKey, DataGridTemplateColumn Column)> GetAllSystemColumns()
    {
        // Returns the list given to the constructor itself, not a copy.
        return _systemColumns;
    }

    /// <summary>
    /// 非表示中の系統列を 1 列分だけ表示する。
    /// </summary>
    /// <returns>表示切り替えを行った場合は <see langword="true"/>。</returns>
    public bool TryShowNextHiddenSystemColumn()
    {
        // The list holds value tuples, so when no column is hidden FirstOrDefault returns a
        // default tuple whose Column is null, which the next check turns into false. Hidden and
        // Collapsed both count as not visible.
        var hiddenColumn = _systemColumns.FirstOrDefault(item => item.Column.Visibility != Visibility.Visible);
        if (hiddenColumn.Column == null || hiddenColumn.Column.Visibility == Visibility.Visible)
        {
            return false;
        }

        // Only the leftmost non-visible column is shown per call; e.g. with [Visible, Collapsed,
        // Collapsed] the second column becomes Visible, and a further call would show the third.
        hiddenColumn.Column.Visibility = Visibility.Visible;
        return true;
    }

    /// <summary>
    /// 表示中の末尾系統列を 1 列分だけ非表示にする。
    /// </summary>
    /// <returns>表示切り替えを行った場合は <see langword="true"/>。</returns>
    public bool HideLastVisibleSystemColumn()
    {
        IReadOnlyList<(string ColumnKey, DataGridTemplateColumn Column)> visibleColumns = GetVisibleSystemColumns();
        if (visibleColumns.Count == 0)
        {
            return false;
        }

        // The rightmost visible column is collapsed; e.g. with [Visible, Visible, Collapsed] the
        // second column becomes Collapsed, and with nothing visible the method returns false
        // before this point.
        visibleColumns[visibleColumns.Count - 1].Column.Visibility = Visibility.Collapsed;
        return true;
    }

    /// <summary>
    /// 右グリッド全体の編集可否タグを適用する。
    /// </summary>
    /// <param name="isEditable">編集可否。</param>
    public void ApplyRightDetailEditability(bool isEditable)
    {
        // The flag is stored on the right grid's Tag as a boxed bool.
        _rightDataGrid.Tag = isEditable;

        if (!isEditable)
        {
            // Turning editing off also clears the right grid's selected cells and current cell;
            // turning it on leaves the selection as it is.
            _rightDataGrid.UnselectAllCells();
            _rightDataGrid.CurrentCell = new DataGridCellInfo();
        }
    }
}
