/*
 * Holds the grid's current selection: column key, selected non-footer row, visible system count,
 * and how many rows share the selected row's floor. From that state it derives whether each
 * system, branch and row command is enabled. UpdateSelection replaces all four values from a
 * context, while SetSelectedColumnKey changes only the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling
{
    public sealed class EPSAutoModelingSelectionService
    {
        public string? SelectedColumnKey { get; private set; }
        public EPSAutoModelingRowModel? SelectedDetailRow { get; private set; }
        /// <summary>
        /// Stays 4 until the first UpdateSelection supplies a count.
        /// </summary>
        public int VisibleSystemCount { get; private set; } = 4;
        public int SelectedFloorRowCount { get; private set; }

        public bool HasSelectedDetailRow => SelectedDetailRow is not null;

        public bool UpdateSelection(EpsAutoModelingSelectionContext selectionContext, IEnumerable<EPSAutoModelingRowModel> rows)
        {
            ArgumentNullException.ThrowIfNull(selectionContext);
            ArgumentNullException.ThrowIfNull(rows);

            // A selected footer row counts as no selection, which keeps branch and row commands
            // disabled.
            var selectedDetailRow = selectionContext.SelectedRow is { IsFooterRow: false }
                ? selectionContext.SelectedRow
                : null;

            // Counts non-footer rows whose Floor matches ordinally, including the selected row
            // itself; a floor split into three rows gives 3.
            var selectedFloorRowCount = selectedDetailRow is null
                ? 0
                : rows.Count(row => !row.IsFooterRow && string.Equals(row.Floor, selectedDetailRow.Floor, StringComparison.Ordinal));

            // Computed before the assignments below, so it reports whether any of the four values
            // differs from the last call.
            var hasChanged = !string.Equals(SelectedColumnKey, selectionContext.SelectedColumnKey, StringComparison.Ordinal) ||
                             !ReferenceEquals(SelectedDetailRow, selectedDetailRow) ||
                             VisibleSystemCount != selectionContext.VisibleSystemCount ||
                             SelectedFloorRowCount != selectedFloorRowCount;

            SelectedColumnKey = selectionContext.SelectedColumnKey;
            SelectedDetailRow = selectedDetailRow;
            VisibleSystemCount = selectionContext.VisibleSystemCount;
            SelectedFloorRowCount = selectedFloorRowCount;

            return hasChanged;
        }

        public void SetSelectedColumnKey(string? columnKey)
        {
            SelectedColumnKey = columnKey;

            // A null, empty or whitespace key also drops the row selection but keeps
            // VisibleSystemCount; a non-blank key leaves the row as it was.
            if (string.IsNullOrWhiteSpace(columnKey))
            {
                SelectedDetailRow = null;
                SelectedFloorRowCount = 0;
            }
        }

        public bool CanAddSystem()
        {
            // At most 10 systems: adding is allowed only while fewer than 10 are visible.
            return VisibleSystemCount < 10;
        }

        public bool CanCopySystem()
        {
            return SelectedColumnKey is not null;
        }

        public bool CanPasteSystem(bool hasCopiedSystemData)
        {
            return SelectedColumnKey is not null && hasCopiedSystemData;
        }

        public bool CanDeleteSystem()
        {
            return SelectedColumnKey is not null && VisibleSystemCount > 1;
        }

        public bool CanCopyBranch()
        {
            return SelectedColumnKey is not null && HasSelectedDetailRow;
        }

        public bool CanPasteBranch(bool hasCopiedBranchCellData)
        {
            return SelectedColumnKey is not null && HasSelectedDetailRow && hasCopiedBranchCellData;
        }

        public bool CanAddRow()
        {
            if (!CanCopyBranch())
            {
                return false;
            }

            // A floor holds 1 to 10 rows, so with 9 rows one more can be added and with 10 none
            // can.
            return SelectedFloorRowCount > 0 && SelectedFloorRowCount < 10;
        }

        public bool CanDeleteRow()
        {
            // Needs two or more rows on the floor, so at least one always remains.
            return CanCopyBranch() && SelectedFloorRowCount > 1;
        }
    }
}
