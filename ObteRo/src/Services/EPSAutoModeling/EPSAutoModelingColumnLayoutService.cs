/*
 * Keeps the set of system columns and their per-row detail values in step: it builds one blank
 * column per system key, indexes columns by key into a caller-owned dictionary, and copies or
 * resets a column in its header fields and in every row. Copy and clear find columns through that
 * dictionary, so RebuildColumnsByKey has to run after the column list changes or they act on stale
 * or missing entries.
 */
using System;
using System.Collections.Generic;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling
{
    public sealed class EPSAutoModelingColumnLayoutService
    {
        /// <summary>
        /// Hands out the shared key list itself, so callers see the same order that
        /// CreateDefaultColumns uses.
        /// </summary>
        public IReadOnlyList<string> GetSystemColumnKeys()
        {
            return EPSAutoModelingSystemColumnKeys.All;
        }

        /// <summary>
        /// Produces one column per system key, in key order, with every text field empty rather
        /// than null.
        /// </summary>
        public IReadOnlyList<EPSAutoModelingColumnModel> CreateDefaultColumns()
        {
            var columns = new List<EPSAutoModelingColumnModel>();
            foreach (var key in EPSAutoModelingSystemColumnKeys.All)
            {
                columns.Add(new EPSAutoModelingColumnModel
                {
                    KeyName = key,
                    Name = string.Empty,
                    BusductType = string.Empty,
                    RatedCurrent = string.Empty,
                    WiringPattern = string.Empty
                });
            }

            return columns;
        }

        /// <summary>
        /// Refills the given dictionary in place, so existing references to it stay valid; its key
        /// comparer stays whatever the caller created it with.
        /// </summary>
        public void RebuildColumnsByKey(
            IEnumerable<EPSAutoModelingColumnModel> columns,
            IDictionary<string, EPSAutoModelingColumnModel> columnsByKey)
        {
            ArgumentNullException.ThrowIfNull(columns);
            ArgumentNullException.ThrowIfNull(columnsByKey);

            columnsByKey.Clear();
            foreach (var column in columns)
            {
                // Columns with a blank key are left out of the index; when two columns share a
                // key, the later one in the sequence wins.
                if (!string.IsNullOrWhiteSpace(column.KeyName))
                {
                    columnsByKey[column.KeyName] = column;
                }
            }
        }

        public void CopySystemColumn(
            string sourceColumnKey,
            string targetColumnKey,
            IReadOnlyDictionary<string, EPSAutoModelingColumnModel> columnsByKey,
            IReadOnlyList<EPSAutoModelingRowModel> rows)
        {
            ArgumentNullException.ThrowIfNull(sourceColumnKey);
            ArgumentNullException.ThrowIfNull(targetColumnKey);
            ArgumentNullException.ThrowIfNull(columnsByKey);
            ArgumentNullException.ThrowIfNull(rows);

            // If either key is missing from the index nothing changes at all, neither the header
            // fields nor any row.
            if (!columnsByKey.TryGetValue(sourceColumnKey, out var source)
                || !columnsByKey.TryGetValue(targetColumnKey, out var target))
            {
                return;
            }

            target.Name = source.Name;
            target.BusductType = source.BusductType;
            target.RatedCurrent = source.RatedCurrent;
            target.WiringPattern = source.WiringPattern;

            foreach (var row in rows)
            {
                var (feederType, branchCapacity, demandFactor, powerFactor, cableFeedInWireSize) =
                    row.GetDetailValues(sourceColumnKey);
                row.SetDetailValues(
                    targetColumnKey,
                    feederType,
                    branchCapacity,
                    demandFactor,
                    powerFactor,
                    cableFeedInWireSize);

                // Detail values are copied for every row, but cell contents only when the row has
                // cells for both keys.
                if (row.Cells.TryGetValue(sourceColumnKey, out var sourceCell)
                    && row.Cells.TryGetValue(targetColumnKey, out var targetCell))
                {
                    targetCell.CopyFrom(sourceCell);
                }
            }
        }

        public void ClearSystemColumn(
            string columnKey,
            IReadOnlyDictionary<string, EPSAutoModelingColumnModel> columnsByKey,
            IReadOnlyList<EPSAutoModelingRowModel> rows)
        {
            ArgumentNullException.ThrowIfNull(columnKey);
            ArgumentNullException.ThrowIfNull(columnsByKey);
            ArgumentNullException.ThrowIfNull(rows);

            // Unlike copying, rows are still reset when the key is absent from the index; only the
            // header fields depend on the lookup.
            if (columnsByKey.TryGetValue(columnKey, out var column))
            {
                column.Name = string.Empty;
                column.BusductType = string.Empty;
                column.RatedCurrent = string.Empty;
                column.WiringPattern = string.Empty;
            }

            foreach (var row in rows)
            {
                // The feeder type is set to a fixed literal instead of empty, while the other four
                // detail values are emptied.
                row.SetDetailValues(columnKey, "未設定", string.Empty, string.Empty, string.Empty, string.Empty);
                if (row.Cells.TryGetValue(columnKey, out var cell))
                {
                    cell.Clear();
                }
            }
        }
    }
}
