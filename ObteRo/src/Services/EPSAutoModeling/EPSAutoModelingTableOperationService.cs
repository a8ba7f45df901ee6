/*
 * Carries out edits to the EPS table: copying, pasting and deleting systems, copying and pasting
 * branch cells, and inserting and deleting rows. Clipboard work is forwarded to the clipboard
 * service, column copies and clears go to the column layout service, and new rows come from the
 * row factory. The confirm methods only return whether to go on and change nothing themselves.
 * DeleteSystem and the row methods change the passed collections and models directly.
 */
using System.Collections.ObjectModel;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling;

public sealed class EPSAutoModelingTableOperationService
{
    private readonly EPSAutoModelingColumnLayoutService _columnLayoutService;
    private readonly EPSAutoModelingRowFactory _rowFactory;
    private readonly EpsAutoModelingClipboardService _clipboardService;

    public EPSAutoModelingTableOperationService(
        EPSAutoModelingColumnLayoutService columnLayoutService,
        EPSAutoModelingRowFactory rowFactory,
        EpsAutoModelingClipboardService clipboardService)
    {
        _columnLayoutService = columnLayoutService ?? throw new ArgumentNullException(nameof(columnLayoutService));
        _rowFactory = rowFactory ?? throw new ArgumentNullException(nameof(rowFactory));
        _clipboardService = clipboardService ?? throw new ArgumentNullException(nameof(clipboardService));
    }

    public bool HasCopiedSystemData => _clipboardService.HasCopiedSystemData;

    public bool HasCopiedBranchCellData => _clipboardService.HasCopiedBranchCellData;

    /// <summary>
    /// Returns true when the column header has a non-blank name, busduct type, rated current or
    /// wiring pattern. It also returns true when a non-footer row has a configured feeder type
    /// along with any non-blank detail value. The result fits the hasAnyContent argument of the
    /// confirm methods.
    /// </summary>
    public bool HasAnySystemContent(
        EPSAutoModelingColumnModel column,
        IEnumerable<EPSAutoModelingRowModel> rows)
    {
        ArgumentNullException.ThrowIfNull(column);
        ArgumentNullException.ThrowIfNull(rows);

        if (!string.IsNullOrWhiteSpace(column.Name)
            || !string.IsNullOrWhiteSpace(column.BusductType)
            || !string.IsNullOrWhiteSpace(column.RatedCurrent)
            || !string.IsNullOrWhiteSpace(column.WiringPattern))
        {
            return true;
        }

        return rows
            .Where(row => !row.IsFooterRow)
            .Select(row => row.GetDetailValues(column.KeyName))
            .Any(values =>
                EPSAutoModelingFeederType.IsConfigured(values.FeederType)
                && (!string.IsNullOrWhiteSpace(values.FeederType)
                    || !string.IsNullOrWhiteSpace(values.BranchCapacity)
                    || !string.IsNullOrWhiteSpace(values.DemandFactor)
                    || !string.IsNullOrWhiteSpace(values.PowerFactor)
                    || !string.IsNullOrWhiteSpace(values.CableFeedInWireSize)));
    }

    public void CopySystem(
        EPSAutoModelingColumnModel column,
        IEnumerable<EPSAutoModelingRowModel> rows)
    {
        _clipboardService.CopySystem(column, rows);
    }

    public bool ConfirmPasteSystem(
        bool hasAnyContent,
        Func<string?, string, bool>? requestConfirm)
    {
        return _clipboardService.ConfirmPasteSystem(hasAnyContent, requestConfirm);
    }

    public void PasteSystem(
        EPSAutoModelingColumnModel targetColumn,
        IEnumerable<EPSAutoModelingRowModel> rows,
        Action<EPSAutoModelingRowModel, string> beforeApplyRowValues,
        Action<EPSAutoModelingRowModel, string> afterApplyRowValues)
    {
        _clipboardService.PasteSystem(targetColumn, rows, beforeApplyRowValues, afterApplyRowValues);
    }

    /// <summary>
    /// A system with no content is deleted without asking. Otherwise the prompt names the system
    /// when a name is given. With no callback, the answer defaults to yes.
    /// </summary>
    public bool ConfirmDeleteSystem(
        bool hasAnyContent,
        string? systemName,
        Func<string?, string, bool>? requestConfirm)
    {
        if (!hasAnyContent)
        {
            return true;
        }

        var message = string.IsNullOrWhiteSpace(systemName)
            ? "系統を削除してよろしいですか。"
            : $"{systemName}を削除してよろしいですか。";

        return requestConfirm?.Invoke(message, "EPSオートモデリング") ?? true;
    }

    /// <summary>
    /// Deletes by shifting columns rather than removing one. Each visible slot from the selected
    /// one onward is passed to CopySystemColumn with the key to its right first, and then the last
    /// visible slot is cleared. For keys [A,B,C,D] with B selected, the calls are (C,B), (D,C),
    /// then clear D; selecting D just clears D. Returns false when the key isn't visible, matched
    /// case-sensitively.
    /// </summary>
    public bool DeleteSystem(
        string selectedColumnKey,
        IReadOnlyList<string> visibleColumnKeys,
        IReadOnlyDictionary<string, EPSAutoModelingColumnModel> columnsByKey,
        IReadOnlyList<EPSAutoModelingRowModel> rows)
    {
        ArgumentNullException.ThrowIfNull(selectedColumnKey);
        ArgumentNullException.ThrowIfNull(visibleColumnKeys);
        ArgumentNullException.ThrowIfNull(columnsByKey);
        ArgumentNullException.ThrowIfNull(rows);

        var selectedIndex = visibleColumnKeys
            .Select((key, index) => new { key, index })
            .Where(item => string.Equals(item.key, selectedColumnKey, StringComparison.Ordinal))
            .Select(item => item.index)
            .DefaultIfEmpty(-1)
            .First();

        if (selectedIndex < 0)
        {
            return false;
        }

        for (var index = selectedIndex; index < visibleColumnKeys.Count - 1; index++)
        {
            _columnLayoutService.CopySystemColumn(
                visibleColumnKeys[index + 1],
                visibleColumnKeys[index],
                columnsByKey,
                rows);
        }

        _columnLayoutService.ClearSystemColumn(
            visibleColumnKeys[^1],
            columnsByKey,
            rows);
        return true;
    }

    public void CopyBranchCell(string? selectedColumnKey, EPSAutoModelingRowModel row)
    {
        _clipboardService.CopyBranchCell(selectedColumnKey, row);
    }

    public void PasteBranchCell(
        string? selectedColumnKey,
        EPSAutoModelingRowModel row,
        Action<EPSAutoModelingRowModel, string> beforeApplyRowValues,
        Action<EPSAutoModelingRowModel, string> afterApplyRowValues)
    {
        _clipboardService.PasteBranchCell(selectedColumnKey, row, beforeApplyRowValues, afterApplyRowValues);
    }

    /// <summary>
    /// Adds an empty detail row above or below the reference row, copying its floor, height, SL,
    /// slab thickness and atrium flag. Returns null without any change when the reference row isn't
    /// in the collection or is the footer.
    /// </summary>
    public EPSAutoModelingRowModel? InsertRowRelative(
        ObservableCollection<EPSAutoModelingRowModel> rows,
        IReadOnlyList<EPSAutoModelingColumnModel> columns,
        EPSAutoModelingRowModel referenceRow,
        bool insertAbove,
        System.ComponentModel.PropertyChangedEventHandler rowPropertyChangedHandler)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(referenceRow);
        ArgumentNullException.ThrowIfNull(rowPropertyChangedHandler);

        var rowIndex = rows.IndexOf(referenceRow);
        if (rowIndex < 0 || referenceRow.IsFooterRow)
        {
            return null;
        }

        var insertedRow = _rowFactory.CreateDetailRow(
            new EpsAutoModelingFloorRowSpec(
                referenceRow.Floor,
                referenceRow.FloorHeightMm,
                referenceRow.SlMm,
                referenceRow.SlabThicknessMm,
                referenceRow.IsAtrium),
            columns);

        // The handler is attached before insertion, so the row is already wired when the
        // collection raises its change notification. DeleteRow detaches the same handler.
        insertedRow.PropertyChanged += rowPropertyChangedHandler;

        var insertIndex = insertAbove ? rowIndex : rowIndex + 1;
        rows.Insert(insertIndex, insertedRow);
        return insertedRow;
    }

    /// <summary>
    /// Footer rows can't be deleted. The handler is detached only after a successful removal; a
    /// false result means nothing changed.
    /// </summary>
    public bool DeleteRow(
        ObservableCollection<EPSAutoModelingRowModel> rows,
        EPSAutoModelingRowModel targetRow,
        System.ComponentModel.PropertyChangedEventHandler rowPropertyChangedHandler)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(targetRow);
        ArgumentNullException.ThrowIfNull(rowPropertyChangedHandler);

        if (targetRow.IsFooterRow)
        {
            return false;
        }

        if (!rows.Remove(targetRow))
        {
            return false;
        }

        targetRow.PropertyChanged -= rowPropertyChangedHandler;
        return true;
    }

    /// <summary>
    /// Passes straight through to the row factory.
    /// </summary>
    public EPSAutoModelingRowModel CreateDetailRow(
        EpsAutoModelingFloorRowSpec spec,
        IReadOnlyList<EPSAutoModelingColumnModel> columns)
    {
        return _rowFactory.CreateDetailRow(spec, columns);
    }

    public EPSAutoModelingRowModel CreateFooterRow(
        string label,
        IReadOnlyList<EPSAutoModelingColumnModel> columns)
    {
        return _rowFactory.CreateFooterRow(label, columns);
    }
}
