/*
 * Builds the selection context from the left grid's state: the chosen cell is the first selected
 * cell, or failing that the current cell when it has both a column and an item. The cell's column
 * header text is used as the column key, and the row is kept only when it is a row model that is
 * not a footer. Every path carries the passed visible system count, and any unusable selection
 * produces a context with no key and no row.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.View.EPSAutoModeling;

/// <summary>
/// EPS 自動モデル生成画面の選択コンテキストを作る処理。
/// </summary>
public sealed class EpsAutoModelingSelectionContextFactory
{
    /// <summary>
    /// 新しい値を作成して返す。
    /// </summary>
    /// <param name="leftDataGrid">処理に必要なコントロール。</param>
    /// <param name="availableColumnKeys">処理に必要な列キー。</param>
    /// <param name="visibleSystemCount">処理に必要な個数。</param>
    /// <returns>返却値。</returns>
    public EpsAutoModelingSelectionContext Create(
        DataGrid leftDataGrid,
        ISet<string> availableColumnKeys,
        int visibleSystemCount)
    {
        ArgumentNullException.ThrowIfNull(leftDataGrid);
        ArgumentNullException.ThrowIfNull(availableColumnKeys);

        // e.g. with no selected cells but a current cell on a row, that current cell is used; a
        // default CurrentCell has a null column and gives null.
        DataGridCellInfo? selectedCell = leftDataGrid.SelectedCells.Count > 0
            ? leftDataGrid.SelectedCells[0]
            : leftDataGrid.CurrentCell.Column == null || leftDataGrid.CurrentCell.Item == null
                ? null
                : leftDataGrid.CurrentCell;

        if (selectedCell == null)
        {
            return new EpsAutoModelingSelectionContext(
                SelectedColumnKey: null,
                SelectedRow: null,
                VisibleSystemCount: visibleSystemCount);
        }

        DataGridColumn column = selectedCell.Value.Column;
        // Columns at display index 0 to 3 are rejected, and only this branch also clears the
        // grid's selection.
        if (column == null || column.DisplayIndex < 4)
        {
            leftDataGrid.UnselectAllCells();
            return new EpsAutoModelingSelectionContext(null, null, visibleSystemCount);
        }

        // The header must be a string that is also one of the available keys; any other header
        // object yields a null key here.
        string? columnKey = column.Header as string;
        if (string.IsNullOrWhiteSpace(columnKey) || !availableColumnKeys.Contains(columnKey))
        {
            return new EpsAutoModelingSelectionContext(null, null, visibleSystemCount);
        }

        EPSAutoModelingRowModel? row = selectedCell.Value.Item as EPSAutoModelingRowModel;
        // A footer row or an item that is not a row model still returns the column key, only with
        // a null row.
        EPSAutoModelingRowModel? resolvedRow = row != null && !row.IsFooterRow ? row : null;

        return new EpsAutoModelingSelectionContext(columnKey, resolvedRow, visibleSystemCount);
    }
}
