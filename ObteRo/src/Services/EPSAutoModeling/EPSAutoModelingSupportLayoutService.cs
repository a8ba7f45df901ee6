/*
 * Marks, for each system column, which floor-bottom rows of the EPS table get a fixed or a spring
 * support. ApplyFloorBottomMarkers first resets every cell's marker, maps each floor label to its
 * last usable row, and gets floor elevations from the elevation calculator. For each column it
 * finds the rows that show a configured feeder and reduces the span between the first and last of
 * them to one bottom row per floor. It then writes markers onto those rows. With three or more
 * such rows, the cumulative floor-to-floor length and the threshold decide how many middle rows
 * are picked and where.
 */
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling;

public sealed class EPSAutoModelingSupportLayoutService
{
    /// <summary>
    /// Span length in millimetres above which extra supports are added. It is also the divisor that
    /// sets how many are added, so the constructor rejects zero and negative values.
    /// </summary>
    private readonly double _additionalSpringSupportThresholdMm;
    /// <summary>
    /// Supplies the relative elevation of each floor, and the row-order distance used as a fallback
    /// when a floor has no elevation entry.
    /// </summary>
    private readonly EpsAutoModelingFloorElevationCalculator _floorElevationCalculator = new();

    public EPSAutoModelingSupportLayoutService(double additionalSpringSupportThresholdMm)
    {
        if (additionalSpringSupportThresholdMm <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(additionalSpringSupportThresholdMm));
        }

        _additionalSpringSupportThresholdMm = additionalSpringSupportThresholdMm;
    }

    /// <summary>
    /// Recomputes all markers from scratch and writes them into the row cells in place. Each column
    /// is handled by how many feeder rows it has: with none it is skipped; with one, that floor
    /// gets a fixed support; with two or more, the support rows between the first and last feeder
    /// row are handled by their count below.
    /// </summary>
    public void ApplyFloorBottomMarkers(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        IReadOnlyList<EPSAutoModelingColumnModel> columns)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(columns);

        // Clearing first means markers from an earlier run, or for columns that no longer have
        // feeders, never survive this call.
        ClearAllFloorBottomMarkers(rows);
        var bottomRowIndexByFloor = BuildBottomRowIndexByFloor(rows);
        var floorZMmByFloor = _floorElevationCalculator.ComputeRelativeFloorZMmByFloor(rows);

        foreach (var column in columns)
        {
            // Collects this column's feeder rows: not the footer, a configured feeder type in the
            // row's detail values, a cell for the column, and a range, tap or marker in that cell.
            // The indexes stay in table order, so [0] is the topmost and [^1] the bottommost.
            var markerRowIndexes = rows
                .Select((row, index) => new { row, index })
                .Where(item =>
                    !item.row.IsFooterRow
                    && EPSAutoModelingFeederType.IsConfigured(item.row.GetDetailValues(column.KeyName).FeederType)
                    && item.row.Cells.TryGetValue(column.KeyName, out var sourceCell)
                    && HasConfiguredFeederVisual(sourceCell))
                .Select(item => item.index)
                .ToList();

            if (markerRowIndexes.Count == 0)
            {
                continue;
            }

            if (markerRowIndexes.Count == 1)
            {
                // A single feeder row gets a fixed support on its own floor, or on the next usable
                // floor below when that row is an atrium row. The column is skipped when no usable
                // row follows.
                if (!TryResolveSupportTargetFloorLabel(rows, markerRowIndexes[0], out var singleTargetFloorLabel))
                {
                    continue;
                }

                SetFloorBottomMarkerByFloor(
                    rows,
                    bottomRowIndexByFloor,
                    column.KeyName,
                    singleTargetFloorLabel!,
                    EPSAutoModelingFloorBottomMarkerKind.FixedSupportMaterial);
                continue;
            }

            // The top and bottom feeder rows bound the span. The bottom row's feeder type later
            // decides which support row takes the fixed support.
            var topSourceRowIndex = markerRowIndexes[0];
            var bottomSourceRowIndex = markerRowIndexes[^1];
            var bottomConfiguredFeederType = rows[bottomSourceRowIndex].GetDetailValues(column.KeyName).FeederType;
            // Holds one entry per floor touched by the span, each being that floor's bottom row
            // index, ordered top to bottom.
            var supportRowIndexes = BuildSupportRowIndexesBetween(
                rows,
                bottomRowIndexByFloor,
                topSourceRowIndex,
                bottomSourceRowIndex);

            // Every row in the span was an atrium row or had an unmapped floor. The column then
            // falls back to one fixed support at the bottom feeder row's floor or the next usable
            // floor below it.
            if (supportRowIndexes.Count == 0)
            {
                if (TryResolveSupportTargetFloorLabel(rows, bottomSourceRowIndex, out var fallbackTargetFloorLabel))
                {
                    SetFloorBottomMarkerByFloor(
                        rows,
                        bottomRowIndexByFloor,
                        column.KeyName,
                        fallbackTargetFloorLabel!,
                        EPSAutoModelingFloorBottomMarkerKind.FixedSupportMaterial);
                }

                continue;
            }

            // The whole span lies within one floor, so that floor's bottom row takes the fixed
            // support.
            if (supportRowIndexes.Count == 1)
            {
                SetFloorBottomMarkerByIndex(
                    rows,
                    column.KeyName,
                    supportRowIndexes[0],
                    EPSAutoModelingFloorBottomMarkerKind.FixedSupportMaterial);
                continue;
            }

            var bottomFixedSupportRowIndex = ResolveFixedSupportRowIndex(supportRowIndexes, bottomConfiguredFeederType);
            var springSupportRowIndexes = ResolveSpringSupportRowIndexes(
                rows,
                supportRowIndexes,
                bottomFixedSupportRowIndex,
                floorZMmByFloor);

            // The top support row is marked spring first and the fixed row afterwards. When both
            // are the same row, as with two support rows and a lower cable feed-in, the later
            // write leaves that row fixed.
            SetFloorBottomMarkerByFloor(
                rows,
                bottomRowIndexByFloor,
                column.KeyName,
                rows[supportRowIndexes[0]].Floor,
                EPSAutoModelingFloorBottomMarkerKind.SpringSupportMaterial);
            SetFloorBottomMarkerByFloor(
                rows,
                bottomRowIndexByFloor,
                column.KeyName,
                rows[bottomFixedSupportRowIndex].Floor,
                EPSAutoModelingFloorBottomMarkerKind.FixedSupportMaterial);

            // Covers only the middle rows, excluding the first and last support rows. Rows
            // returned by ResolveSpringSupportRowIndexes are written as FixedSupportMaterial and
            // every other middle row as SpringSupportMaterial. When the fixed row is the
            // second-to-last, the last support row falls outside this loop and keeps no marker.
            foreach (var rowIndex in supportRowIndexes.Skip(1).Take(supportRowIndexes.Count - 2))
            {
                if (rowIndex == bottomFixedSupportRowIndex)
                {
                    continue;
                }

                var markerKind = springSupportRowIndexes.Contains(rowIndex)
                    ? EPSAutoModelingFloorBottomMarkerKind.FixedSupportMaterial
                    : EPSAutoModelingFloorBottomMarkerKind.SpringSupportMaterial;
                SetFloorBottomMarkerByFloor(
                    rows,
                    bottomRowIndexByFloor,
                    column.KeyName,
                    rows[rowIndex].Floor,
                    markerKind);
            }
        }
    }

    /// <summary>
    /// Resets every cell of every row, footer rows included, to None.
    /// </summary>
    private void ClearAllFloorBottomMarkers(IReadOnlyList<EPSAutoModelingRowModel> rows)
    {
        foreach (var row in rows)
        {
            foreach (var cell in row.Cells.Values)
            {
                cell.FloorBottomMarkerKind = EPSAutoModelingFloorBottomMarkerKind.None;
            }
        }
    }

    /// <summary>
    /// A cell counts as showing a feeder if any one of these holds: it is in range, it has a tap,
    /// or it has a marker.
    /// </summary>
    private bool HasConfiguredFeederVisual(EPSAutoModelingCellModel cell)
    {
        return cell.IsInRange || cell.HasTap || cell.HasMarker;
    }

    /// <summary>
    /// For a lower cable feed-in, the bottommost support row is passed over and the row above it
    /// takes the fixed support; otherwise the bottommost row does. The Count &gt;= 2 check keeps
    /// [^2] in range.
    /// </summary>
    private int ResolveFixedSupportRowIndex(
        IReadOnlyList<int> supportRowIndexes,
        string? bottomConfiguredFeederType)
    {
        if (EPSAutoModelingFeederType.IsLowerCableFeedIn(bottomConfiguredFeederType) && supportRowIndexes.Count >= 2)
        {
            return supportRowIndexes[^2];
        }

        return supportRowIndexes[^1];
    }

    /// <summary>
    /// Picks middle rows at evenly spaced lengths from the top support row down to the fixed row.
    /// Example with a 4000 mm threshold: a 12000 mm span gives two extra supports, aimed at 4000
    /// and 8000 mm. For each target, the candidate whose cumulative length is nearest wins, with
    /// the lower row index winning ties. The chosen row is then removed so it can't be picked
    /// twice. A span of two rows or fewer has no middle row and returns an empty set.
    /// </summary>
    private HashSet<int> ResolveSpringSupportRowIndexes(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        IReadOnlyList<int> supportRowIndexes,
        int bottomFixedSupportRowIndex,
        IReadOnlyDictionary<string, double> floorZMmByFloor)
    {
        var effectiveSupportRowIndexes = BuildEffectiveSupportRowIndexes(supportRowIndexes, bottomFixedSupportRowIndex);
        if (effectiveSupportRowIndexes.Count <= 2)
        {
            return [];
        }

        var totalLengthMm = CalculateSupportSpanLengthMm(rows, effectiveSupportRowIndexes, floorZMmByFloor);
        var additionalSupportCount = ResolveAdditionalSpringSupportCount(totalLengthMm);
        if (additionalSupportCount <= 0)
        {
            return [];
        }

        var cumulativeLengthMmByRowIndex = BuildCumulativeLengthMmByRowIndex(rows, effectiveSupportRowIndexes, floorZMmByFloor);
        var middleCandidateRowIndexes = effectiveSupportRowIndexes.Skip(1).Take(effectiveSupportRowIndexes.Count - 2).ToList();
        var selectedRowIndexes = new HashSet<int>();

        for (var supportNo = 1; supportNo <= additionalSupportCount; supportNo++)
        {
            // Candidates can run out before the count is reached when the span covers few floors;
            // any remaining targets are then dropped.
            if (middleCandidateRowIndexes.Count == 0)
            {
                break;
            }

            var targetLengthMm = totalLengthMm * supportNo / (additionalSupportCount + 1d);
            var selectedRowIndex = middleCandidateRowIndexes
                .OrderBy(rowIndex => Math.Abs(cumulativeLengthMmByRowIndex[rowIndex] - targetLengthMm))
                .ThenBy(rowIndex => rowIndex)
                .First();

            selectedRowIndexes.Add(selectedRowIndex);
            middleCandidateRowIndexes.Remove(selectedRowIndex);
        }

        return selectedRowIndexes;
    }

    /// <summary>
    /// Returns the support rows from the top through the fixed row, dropping any rows below it.
    /// Returns an empty list if the fixed row isn't in the list.
    /// </summary>
    private List<int> BuildEffectiveSupportRowIndexes(IReadOnlyList<int> supportRowIndexes, int bottomFixedSupportRowIndex)
    {
        var endIndex = -1;
        for (var i = 0; i < supportRowIndexes.Count; i++)
        {
            if (supportRowIndexes[i] == bottomFixedSupportRowIndex)
            {
                endIndex = i;
                break;
            }
        }

        if (endIndex < 0)
        {
            return [];
        }

        return supportRowIndexes.Take(endIndex + 1).ToList();
    }

    /// <summary>
    /// The total length is the cumulative length at the last row. It is zero for one row or fewer,
    /// since there is no segment to measure.
    /// </summary>
    private double CalculateSupportSpanLengthMm(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        IReadOnlyList<int> supportRowIndexes,
        IReadOnlyDictionary<string, double> floorZMmByFloor)
    {
        if (supportRowIndexes.Count <= 1)
        {
            return 0d;
        }

        var cumulativeLengthMmByRowIndex = BuildCumulativeLengthMmByRowIndex(rows, supportRowIndexes, floorZMmByFloor);
        return cumulativeLengthMmByRowIndex[supportRowIndexes[^1]];
    }

    /// <summary>
    /// Maps each row index to its distance in mm from the first row, summing segment lengths in
    /// list order; the first row maps to 0. The list must not be empty, because index 0 is read
    /// unconditionally.
    /// </summary>
    private Dictionary<int, double> BuildCumulativeLengthMmByRowIndex(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        IReadOnlyList<int> supportRowIndexes,
        IReadOnlyDictionary<string, double> floorZMmByFloor)
    {
        var result = new Dictionary<int, double>();
        var cumulativeLengthMm = 0d;
        result[supportRowIndexes[0]] = 0d;

        for (var i = 1; i < supportRowIndexes.Count; i++)
        {
            var previousRowIndex = supportRowIndexes[i - 1];
            var currentRowIndex = supportRowIndexes[i];
            var segmentLengthMm = ResolveLengthBetweenSupportRowsMm(rows, previousRowIndex, currentRowIndex, floorZMmByFloor);
            cumulativeLengthMm += segmentLengthMm;
            result[currentRowIndex] = cumulativeLengthMm;
        }

        return result;
    }

    /// <summary>
    /// When both floors have an elevation, the segment length is the absolute difference, so the
    /// order of the two rows doesn't matter. Otherwise the calculator's row-order distance is used.
    /// </summary>
    private double ResolveLengthBetweenSupportRowsMm(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        int previousRowIndex,
        int currentRowIndex,
        IReadOnlyDictionary<string, double> floorZMmByFloor)
    {
        var previousFloorLabel = rows[previousRowIndex].Floor;
        var currentFloorLabel = rows[currentRowIndex].Floor;
        if (floorZMmByFloor.TryGetValue(previousFloorLabel, out var previousZMm)
            && floorZMmByFloor.TryGetValue(currentFloorLabel, out var currentZMm))
        {
            return Math.Abs(currentZMm - previousZMm);
        }

        return ResolveFallbackLengthBetweenRowsMm(rows, previousRowIndex, currentRowIndex);
    }

    private double ResolveFallbackLengthBetweenRowsMm(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        int previousRowIndex,
        int currentRowIndex)
    {
        return _floorElevationCalculator.ComputeRelativeFloorDistanceMmByRowOrder(rows, previousRowIndex, currentRowIndex);
    }

    /// <summary>
    /// Returns the number of extra supports needed so that no piece exceeds the threshold:
    /// ceil(total / threshold) - 1. With a 4000 mm threshold, 4000 mm gives 0, 4001 mm gives 1 and
    /// 12000 mm gives 2.
    /// </summary>
    private int ResolveAdditionalSpringSupportCount(double totalLengthMm)
    {
        if (totalLengthMm <= _additionalSpringSupportThresholdMm)
        {
            return 0;
        }

        return (int)Math.Ceiling(totalLengthMm / _additionalSpringSupportThresholdMm) - 1;
    }

    /// <summary>
    /// Walks every row between the two indexes inclusive, in either order, skipping footer and
    /// atrium rows, and maps each row's floor to that floor's bottom row. Duplicates are dropped,
    /// so each floor appears once, top to bottom. A floor's bottom row can lie below
    /// bottomRowIndex.
    /// </summary>
    private List<int> BuildSupportRowIndexesBetween(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        IReadOnlyDictionary<string, int> bottomRowIndexByFloor,
        int topRowIndex,
        int bottomRowIndex)
    {
        var result = new List<int>();
        var seenIndexes = new HashSet<int>();
        var startIndex = Math.Min(topRowIndex, bottomRowIndex);
        var endIndex = Math.Max(topRowIndex, bottomRowIndex);

        for (var rowIndex = startIndex; rowIndex <= endIndex; rowIndex++)
        {
            var row = rows[rowIndex];
            if (row.IsFooterRow || row.IsAtrium)
            {
                continue;
            }

            if (!bottomRowIndexByFloor.TryGetValue(row.Floor, out var targetRowIndex))
            {
                continue;
            }

            if (seenIndexes.Add(targetRowIndex))
            {
                result.Add(targetRowIndex);
            }
        }

        return result;
    }

    /// <summary>
    /// Later rows overwrite earlier ones, so each floor label maps to its last row that is neither
    /// a footer nor an atrium row. Labels are compared case-insensitively, and a floor whose rows
    /// are all atrium rows gets no entry.
    /// </summary>
    private IReadOnlyDictionary<string, int> BuildBottomRowIndexByFloor(IReadOnlyList<EPSAutoModelingRowModel> rows)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (row.IsFooterRow || row.IsAtrium)
            {
                continue;
            }

            result[row.Floor] = i;
        }

        return result;
    }

    /// <summary>
    /// Scans from the source row downward and returns the floor of the first row that is neither a
    /// footer nor an atrium row. Returns false for an out-of-range index, or when only footer and
    /// atrium rows remain.
    /// </summary>
    private bool TryResolveSupportTargetFloorLabel(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        int sourceRowIndex,
        out string? targetFloorLabel)
    {
        targetFloorLabel = null;
        if (sourceRowIndex < 0 || sourceRowIndex >= rows.Count)
        {
            return false;
        }

        for (var rowIndex = sourceRowIndex; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            if (row.IsFooterRow || row.IsAtrium)
            {
                continue;
            }

            targetFloorLabel = row.Floor;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Resolves the floor label to its bottom row; a floor missing from the map is skipped without
    /// any change.
    /// </summary>
    private void SetFloorBottomMarkerByFloor(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        IReadOnlyDictionary<string, int> bottomRowIndexByFloor,
        string columnKey,
        string floorLabel,
        EPSAutoModelingFloorBottomMarkerKind markerKind)
    {
        if (!bottomRowIndexByFloor.TryGetValue(floorLabel, out var rowIndex))
        {
            return;
        }

        SetFloorBottomMarkerByIndex(rows, columnKey, rowIndex, markerKind);
    }

    private void SetFloorBottomMarkerByIndex(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        string columnKey,
        int rowIndex,
        EPSAutoModelingFloorBottomMarkerKind markerKind)
    {
        // Out-of-range indexes are ignored. The row is expected to hold a cell under the column
        // key.
        if (rowIndex < 0 || rowIndex >= rows.Count)
        {
            return;
        }

        rows[rowIndex].Cells[columnKey].FloorBottomMarkerKind = markerKind;
    }
}
