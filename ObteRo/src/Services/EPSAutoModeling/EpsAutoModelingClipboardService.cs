/*
 * Keeps an in-memory clipboard for an EPS auto-modeling grid. It can hold either a whole system (a
 * column's header fields plus each non-footer row's five detail values) or a single branch cell's
 * five detail values, and copying one kind discards the other. Paste methods write the stored
 * values back through row.SetDetailValues. Each write is bracketed by caller-supplied before/after
 * callbacks that receive the row and the column key. A system paste writes a row a second time
 * when the after-callback leaves that row's values different from the copied ones.
 */
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling;

public sealed class EpsAutoModelingClipboardService
{
    /// <summary>
    /// At most one of these two fields is non-null after any copy, because each copy method clears
    /// the other field.
    /// </summary>
    private CopiedSystemData? _copiedSystemData;
    private CopiedBranchCellData? _copiedBranchCellData;

    public bool HasCopiedSystemData => _copiedSystemData is not null;
    public bool HasCopiedBranchCellData => _copiedBranchCellData is not null;

    /// <summary>
    /// Captures the column's header fields and a snapshot of its detail values; rows is enumerated
    /// once here.
    /// </summary>
    public void CopySystem(
        EPSAutoModelingColumnModel column,
        IEnumerable<EPSAutoModelingRowModel> rows)
    {
        ArgumentNullException.ThrowIfNull(column);
        ArgumentNullException.ThrowIfNull(rows);

        var rowDataList = new List<CopiedSystemRowData>();
        rowDataList.AddRange(
            rows
                .Where(static row => !row.IsFooterRow)
                .Select(
                    (row, rowIndex) =>
                    {
                        var (
                            feederType,
                            branchCapacity,
                            demandFactor,
                            powerFactor,
                            cableFeedInWireSize
                        ) = row.GetDetailValues(column.KeyName);

                        return new CopiedSystemRowData(
                            rowIndex,
                            feederType,
                            branchCapacity,
                            demandFactor,
                            powerFactor,
                            cableFeedInWireSize
                        );
                    }
                )
        );

        _copiedSystemData = new CopiedSystemData(
            column.Name,
            column.BusductType,
            column.RatedCurrent,
            column.WiringPattern,
            rowDataList
        );
        _copiedBranchCellData = null;
    }

    /// <summary>
    /// Does nothing when no system has been copied, including after a later branch-cell copy
    /// cleared it.
    /// </summary>
    public void PasteSystem(
        EPSAutoModelingColumnModel targetColumn,
        IEnumerable<EPSAutoModelingRowModel> rows,
        Action<EPSAutoModelingRowModel, string> beforeApplyRowValues,
        Action<EPSAutoModelingRowModel, string> afterApplyRowValues
    )
    {
        ArgumentNullException.ThrowIfNull(targetColumn);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(beforeApplyRowValues);
        ArgumentNullException.ThrowIfNull(afterApplyRowValues);

        if (_copiedSystemData is null)
        {
            return;
        }

        // Header fields are overwritten before any row is touched, and KeyName is left as it is so
        // the row values below land under the target's own key.
        targetColumn.Name = _copiedSystemData.SystemName;
        targetColumn.BusductType = _copiedSystemData.ModelType;
        targetColumn.RatedCurrent = _copiedSystemData.RatedCurrent;
        targetColumn.WiringPattern = _copiedSystemData.WiringMethod;

        foreach (
            var (row, rowIndex) in rows.Where(static row => !row.IsFooterRow)
                .Select((row, rowIndex) => (row, rowIndex))
        )
        {
            beforeApplyRowValues(row, targetColumn.KeyName);

            // Rows are matched by position among non-footer rows, not by identity. A target with
            // more non-footer rows than the source gets the placeholder branch for the surplus
            // rows.
            var rowData = _copiedSystemData.RowData.FirstOrDefault(
                item => item.RowIndex == rowIndex
            );

            if (rowData is null)
            {
                // A row with no copied counterpart is reset to a fixed feeder-type label and four
                // empty strings, so values left from before the paste do not survive.
                row.SetDetailValues(targetColumn.KeyName, "未設定", "", "", "", "");
                afterApplyRowValues(row, targetColumn.KeyName);
            }
            else
            {
                row.SetDetailValues(
                    targetColumn.KeyName,
                    rowData.FeederType,
                    rowData.BranchCapacity,
                    rowData.DemandFactor,
                    rowData.PowerFactor,
                    rowData.CableFeedInWireSize
                );

                afterApplyRowValues(row, targetColumn.KeyName);

                // Runs after the after-callback, so if that callback changed the freshly written
                // values, the copied values are written again.
                ReapplySystemRowValuesIfNeeded(
                    row,
                    targetColumn.KeyName,
                    rowData,
                    beforeApplyRowValues,
                    afterApplyRowValues
                );
            }
        }
    }

    /// <summary>
    /// Returns true without asking when the target has no content, and also when requestConfirm is
    /// null. Otherwise the caller's answer decides.
    /// </summary>
    public bool ConfirmPasteSystem(bool hasAnyContent, Func<string, string, bool>? requestConfirm)
    {
        if (!hasAnyContent)
        {
            return true;
        }

        return requestConfirm?.Invoke(
                "選択中の系統には値が設定されています。コピーした内容で上書きしますか？",
                "EPSオートモデリング"
            ) ?? true;
    }

    public void CopyBranchCell(string selectedColumnKey, EPSAutoModelingRowModel row)
    {
        ArgumentNullException.ThrowIfNull(selectedColumnKey);
        ArgumentNullException.ThrowIfNull(row);

        // Copying from a footer row is ignored and leaves any earlier clipboard contents in place.
        if (row.IsFooterRow)
        {
            return;
        }

        var (feederType, branchCapacity, demandFactor, powerFactor, cableFeedInWireSize) =
            row.GetDetailValues(selectedColumnKey);

        _copiedBranchCellData = new CopiedBranchCellData(
            feederType,
            branchCapacity,
            demandFactor,
            powerFactor,
            cableFeedInWireSize
        );
        // Clears a copied system so the single cell becomes the only pasteable content.
        _copiedSystemData = null;
    }

    public void PasteBranchCell(
        string selectedColumnKey,
        EPSAutoModelingRowModel row,
        Action<EPSAutoModelingRowModel, string> beforeApplyRowValues,
        Action<EPSAutoModelingRowModel, string> afterApplyRowValues
    )
    {
        ArgumentNullException.ThrowIfNull(selectedColumnKey);
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(beforeApplyRowValues);
        ArgumentNullException.ThrowIfNull(afterApplyRowValues);

        // Pasting into a footer row or with nothing copied is a silent no-op; there is no re-check
        // pass here, unlike the system paste.
        if (_copiedBranchCellData is null || row.IsFooterRow)
        {
            return;
        }

        beforeApplyRowValues(row, selectedColumnKey);

        row.SetDetailValues(
            selectedColumnKey,
            _copiedBranchCellData.FeederType,
            _copiedBranchCellData.BranchCapacity,
            _copiedBranchCellData.DemandFactor,
            _copiedBranchCellData.PowerFactor,
            _copiedBranchCellData.CableFeedInWireSize
        );

        afterApplyRowValues(row, selectedColumnKey);
    }

    /// <summary>
    /// Reads the row back after the after-callback. If all five values match the copied ones by
    /// ordinal comparison, it does nothing. Otherwise it writes the copied values once more between
    /// another before/after pair. Example: if the after-callback blanks the branch capacity
    /// following a feeder-type change, the mismatch triggers one rewrite. The check runs only once,
    /// so changes made by this second after-callback stay.
    /// </summary>
    private static void ReapplySystemRowValuesIfNeeded(
        EPSAutoModelingRowModel row,
        string columnKey,
        CopiedSystemRowData copiedRow,
        Action<EPSAutoModelingRowModel, string> beforeApplyRowValues,
        Action<EPSAutoModelingRowModel, string> afterApplyRowValues
    )
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(columnKey);
        ArgumentNullException.ThrowIfNull(copiedRow);
        ArgumentNullException.ThrowIfNull(beforeApplyRowValues);
        ArgumentNullException.ThrowIfNull(afterApplyRowValues);

        var (
            currentFeederType,
            currentBranchCapacity,
            currentDemandFactor,
            currentPowerFactor,
            currentCableFeedInWireSize
        ) = row.GetDetailValues(columnKey);

        var isUnchanged =
            string.Equals(currentFeederType, copiedRow.FeederType, StringComparison.Ordinal)
            && string.Equals(currentBranchCapacity, copiedRow.BranchCapacity, StringComparison.Ordinal)
            && string.Equals(currentDemandFactor, copiedRow.DemandFactor, StringComparison.Ordinal)
            && string.Equals(currentPowerFactor, copiedRow.PowerFactor, StringComparison.Ordinal)
            && string.Equals(
                currentCableFeedInWireSize,
                copiedRow.CableFeedInWireSize,
                StringComparison.Ordinal
            );

        if (isUnchanged)
        {
            return;
        }

        beforeApplyRowValues(row, columnKey);
        row.SetDetailValues(
            columnKey,
            copiedRow.FeederType,
            copiedRow.BranchCapacity,
            copiedRow.DemandFactor,
            copiedRow.PowerFactor,
            copiedRow.CableFeedInWireSize
        );
        afterApplyRowValues(row, columnKey);
    }

    /// <summary>
    /// The row list is built fresh at copy time, so later edits to the grid rows do not change what
    /// a paste writes.
    /// </summary>
    private sealed record CopiedSystemData(
        string SystemName,
        string ModelType,
        string RatedCurrent,
        string WiringMethod,
        IReadOnlyList<CopiedSystemRowData> RowData
    );

    /// <summary>
    /// RowIndex is the position among non-footer rows at copy time and is the only key used to
    /// match rows on paste.
    /// </summary>
    private sealed record CopiedSystemRowData(
        int RowIndex,
        string FeederType,
        string BranchCapacity,
        string DemandFactor,
        string PowerFactor,
        string CableFeedInWireSize
    );

    /// <summary>
    /// Holds no column key or row index; a branch cell pastes into whichever key and row the caller
    /// passes.
    /// </summary>
    private sealed record CopiedBranchCellData(
        string FeederType,
        string BranchCapacity,
        string DemandFactor,
        string PowerFactor,
        string CableFeedInWireSize
    );
}
