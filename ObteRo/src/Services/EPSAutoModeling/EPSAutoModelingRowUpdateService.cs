/*
 * Reacts to an edit in one column of one grid row. It normalizes the edited value through the
 * normalization service, keeps the power factor the same across the column's cable-feed-in rows,
 * and refreshes cell visuals through the visual service. Every read here goes through
 * GetDetailValues. Every write rewrites all five detail values with SetDetailValues and is
 * followed by SetSelectedDetailColumnKey. The rows list is the whole grid, footer rows included,
 * and the cross-row steps skip the footers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling
{
    public sealed class EPSAutoModelingRowUpdateService
    {
        private readonly EPSAutoModelingCellVisualService _cellVisualService;
        private readonly EpsAutoModelingDetailNormalizationService _detailNormalizationService;

        public EPSAutoModelingRowUpdateService(
            EPSAutoModelingCellVisualService cellVisualService,
            EpsAutoModelingDetailNormalizationService detailNormalizationService)
        {
            _cellVisualService = cellVisualService ?? throw new ArgumentNullException(nameof(cellVisualService));
            _detailNormalizationService = detailNormalizationService ?? throw new ArgumentNullException(nameof(detailNormalizationService));
        }

        /// <summary>
        /// Normalizes the row for its current feeder type and then redraws both visuals. Unlike the
        /// feeder-type branch of HandleRowPropertyChanged, it does not adopt or spread the column's
        /// power factor.
        /// </summary>
        public void ApplyRowDetailValues(
            EPSAutoModelingRowModel row,
            string columnKey,
            IReadOnlyList<EPSAutoModelingRowModel> rows)
        {
            ArgumentNullException.ThrowIfNull(row);
            ArgumentNullException.ThrowIfNull(columnKey);
            ArgumentNullException.ThrowIfNull(rows);

            _detailNormalizationService.NormalizeRowValuesForFeederType(row, columnKey, rows);
            ApplyDetailVisuals(row, columnKey);
        }

        /// <summary>
        /// A null or unknown property name falls to the default branch and does nothing. Returns
        /// true only for a feeder-type change; every other branch returns false, even when it
        /// rewrote values.
        /// </summary>
        public bool HandleRowPropertyChanged(
            EPSAutoModelingRowModel row,
            string columnKey,
            string propertyName,
            IReadOnlyList<EPSAutoModelingRowModel> rows)
        {
            ArgumentNullException.ThrowIfNull(row);
            ArgumentNullException.ThrowIfNull(columnKey);
            ArgumentNullException.ThrowIfNull(rows);

            switch (propertyName)
            {
                case nameof(EPSAutoModelingRowModel.DetailFeederType):
                    // Order matters here. Normalizing first settles the feeder type; the row then
                    // adopts a factor already used by another cable-feed-in row, and only then
                    // pushes its own factor outward. Swapping the last two steps would overwrite
                    // the other rows with this row's old factor.
                    _detailNormalizationService.NormalizeRowValuesForFeederType(row, columnKey, rows);
                    ApplyExistingCableFeedInPowerFactor(row, columnKey, rows);
                    SyncPowerFactorForCableFeedInRows(row, columnKey, rows);
                    // Visuals are refreshed last so they reflect the values after normalization
                    // and syncing.
                    ApplyDetailVisuals(row, columnKey);
                    return true;
                case nameof(EPSAutoModelingRowModel.DetailBranchCapacity):
                    // Only the branch-capacity visual is redrawn; no value is normalized.
                    ApplyBranchCapacityVisual(row, columnKey, row.GetDetailValues(columnKey).BranchCapacity);
                    return false;
                case nameof(EPSAutoModelingRowModel.DetailDemandFactor):
                    NormalizeDemandFactor(row, columnKey);
                    return false;
                case nameof(EPSAutoModelingRowModel.DetailPowerFactor):
                    // Normalizing before syncing means the value spread to the other cable-feed-in
                    // rows is the normalized one.
                    NormalizePowerFactor(row, columnKey, rows);
                    SyncPowerFactor(row, columnKey, rows);
                    return false;
                case nameof(EPSAutoModelingRowModel.DetailCableFeedInWireSize):
                    NormalizeCableFeedInWireSize(row, columnKey);
                    return false;
                default:
                    return false;
            }
        }

        public string NormalizeDemandFactorText(string inputText, string previousText)
        {
            return _detailNormalizationService.NormalizeDemandFactorText(inputText, previousText);
        }

        public string NormalizePowerFactorText(string inputText, string previousText)
        {
            return _detailNormalizationService.NormalizePowerFactorText(inputText, previousText);
        }

        private void ApplyDetailVisuals(EPSAutoModelingRowModel row, string columnKey)
        {
            ApplyFeederTypeVisual(row, columnKey, row.GetDetailValues(columnKey).FeederType);
            ApplyBranchCapacityVisual(row, columnKey, row.GetDetailValues(columnKey).BranchCapacity);
        }

        private void ApplyFeederTypeVisual(EPSAutoModelingRowModel row, string columnKey, string feederType)
        {
            // A row without a cell for the key is skipped silently instead of throwing.
            if (!row.Cells.TryGetValue(columnKey, out var cell))
            {
                return;
            }

            _cellVisualService.ApplyFeederTypeVisual(cell, feederType);
        }

        private void ApplyBranchCapacityVisual(EPSAutoModelingRowModel row, string columnKey, string branchCapacity)
        {
            if (!row.Cells.TryGetValue(columnKey, out var cell))
            {
                return;
            }

            _cellVisualService.ApplyBranchCapacityVisual(cell, branchCapacity);
        }

        private void NormalizeDemandFactor(EPSAutoModelingRowModel row, string columnKey)
        {
            var (feederType, branchCapacity, demandFactor, powerFactor, wireSize) = row.GetDetailValues(columnKey);
            // Normalized against DefaultDemandFactor. If the result equals the current string,
            // nothing is written and the column is not reselected.
            var normalized = _detailNormalizationService.NormalizeDemandFactorValue(demandFactor, _detailNormalizationService.DefaultDemandFactor);
            if (normalized == demandFactor)
            {
                return;
            }

            row.SetDetailValues(columnKey, feederType, branchCapacity, normalized, powerFactor, wireSize);
            row.SetSelectedDetailColumnKey(columnKey);
        }

        private void NormalizePowerFactor(
            EPSAutoModelingRowModel row,
            string columnKey,
            IReadOnlyList<EPSAutoModelingRowModel> rows)
        {
            var (feederType, branchCapacity, demandFactor, powerFactor, wireSize) = row.GetDetailValues(columnKey);
            // The target is the factor already used by a cable-feed-in row in this column, or
            // DefaultPowerFactor when that lookup returns null.
            var targetFactor = _detailNormalizationService.FindColumnCableFeedInPowerFactor(rows, columnKey) ?? _detailNormalizationService.DefaultPowerFactor;
            var normalized = _detailNormalizationService.NormalizePowerFactorValue(powerFactor, targetFactor);
            // String == compares content, so an unchanged normalized value causes no write.
            if (normalized == powerFactor)
            {
                return;
            }

            row.SetDetailValues(columnKey, feederType, branchCapacity, demandFactor, normalized, wireSize);
            row.SetSelectedDetailColumnKey(columnKey);
        }

        private void SyncPowerFactor(
            EPSAutoModelingRowModel changedRow,
            string columnKey,
            IReadOnlyList<EPSAutoModelingRowModel> rows)
        {
            var (feederType, _, _, powerFactor, _) = changedRow.GetDetailValues(columnKey);
            // Only a cable-feed-in row with a non-blank factor acts as a source. For example, a
            // factor of "  ", or a row with another feeder type, leaves the column untouched.
            if (!EPSAutoModelingFeederType.IsCableFeedIn(feederType) || string.IsNullOrWhiteSpace(powerFactor))
            {
                return;
            }

            foreach (var row in rows)
            {
                // Footer rows and the source row are skipped, and rows with other feeder types
                // keep their own factor.
                if (row.IsFooterRow || ReferenceEquals(row, changedRow))
                {
                    continue;
                }

                var existingFeederType = row.GetDetailValues(columnKey).FeederType;
                if (!EPSAutoModelingFeederType.IsCableFeedIn(existingFeederType))
                {
                    continue;
                }

                // Branch capacity, demand factor and wire size are reread and written back
                // unchanged, so only the power factor moves.
                row.SetDetailValues(
                    columnKey,
                    existingFeederType,
                    row.GetDetailValues(columnKey).BranchCapacity,
                    row.GetDetailValues(columnKey).DemandFactor,
                    powerFactor,
                    row.GetDetailValues(columnKey).CableFeedInWireSize);
                row.SetSelectedDetailColumnKey(columnKey);
            }
        }

        private void SyncPowerFactorForCableFeedInRows(
            EPSAutoModelingRowModel changedRow,
            string columnKey,
            IReadOnlyList<EPSAutoModelingRowModel> rows)
        {
            var (feederType, _, _, powerFactor, _) = changedRow.GetDetailValues(columnKey);
            if (!EPSAutoModelingFeederType.IsCableFeedIn(feederType) || string.IsNullOrWhiteSpace(powerFactor))
            {
                return;
            }

            SyncPowerFactor(changedRow, columnKey, rows);
        }

        private void ApplyExistingCableFeedInPowerFactor(
            EPSAutoModelingRowModel row,
            string columnKey,
            IReadOnlyList<EPSAutoModelingRowModel> rows)
        {
            var (feederType, branchCapacity, demandFactor, powerFactor, wireSize) = row.GetDetailValues(columnKey);
            if (!EPSAutoModelingFeederType.IsCableFeedIn(feederType))
            {
                return;
            }

            // Takes the first other non-footer row in list order that is cable feed-in and has a
            // non-blank factor; when several qualify, the earliest one wins.
            var existingPowerFactor = rows
                .Where(otherRow => !otherRow.IsFooterRow && !ReferenceEquals(otherRow, row))
                .Select(otherRow => otherRow.GetDetailValues(columnKey))
                .Where(values => EPSAutoModelingFeederType.IsCableFeedIn(values.FeederType) && !string.IsNullOrWhiteSpace(values.PowerFactor))
                .Select(values => values.PowerFactor!)
                .FirstOrDefault();

            // Nothing is written when no such row exists or when its factor already matches this
            // row's under ordinal comparison.
            if (string.IsNullOrWhiteSpace(existingPowerFactor) ||
                string.Equals(existingPowerFactor, powerFactor, StringComparison.Ordinal))
            {
                return;
            }

            row.SetDetailValues(columnKey, feederType, branchCapacity, demandFactor, existingPowerFactor, wireSize);
            row.SetSelectedDetailColumnKey(columnKey);
        }

        private void NormalizeCableFeedInWireSize(EPSAutoModelingRowModel row, string columnKey)
        {
            var (feederType, branchCapacity, demandFactor, powerFactor, wireSize) = row.GetDetailValues(columnKey);
            // Wire size is normalized only for cable-feed-in rows; other rows keep the value as
            // typed.
            if (!EPSAutoModelingFeederType.IsCableFeedIn(feederType))
            {
                return;
            }

            var normalized = _detailNormalizationService.NormalizeCableFeedInWireSizeValue(wireSize);
            // An unchanged normalized value means no write and no column reselect.
            if (normalized == wireSize)
            {
                return;
            }

            row.SetDetailValues(columnKey, feederType, branchCapacity, demandFactor, powerFactor, normalized);
            row.SetSelectedDetailColumnKey(columnKey);
        }
    }
}
