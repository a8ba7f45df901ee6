/*
 * Converts a table of floor rows and bus-duct columns into an EpsAutoModelingModelingContext of
 * placement requests. Rows are read as ordered from the top floor down, with footer rows closing
 * the table. BuildModelingContext first fixes the base floor, the per-floor elevations and a
 * per-row floor label in which unlabeled and atrium rows inherit the label below them; every later
 * step reads rows through that label list. Bus duct and shaft requests come from vertical runs of
 * in-range cells per column, branch boxes from branch feeder cells, and support and bracket
 * requests from horizontal runs of floor-bottom markers merged per floor. Column indexes in every
 * request are positions in the columns list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling;

/// <summary>
/// Every helper below is private and reached only from BuildModelingContext. Each one walks the row
/// and column lists by index, so row positions stay aligned with the resolved floor label list.
/// </summary>
public sealed class EpsAutoModelingModelingContextBuilder : IEpsAutoModelingModelingContextBuilder
{
    /// <summary>
    /// Calculator instance created with the builder and called once per BuildModelingContext call
    /// to map floor labels to elevations.
    /// </summary>
    private readonly EpsAutoModelingFloorElevationCalculator _floorElevationCalculator = new();

    /// <summary>
    /// Throws ArgumentNullException when epsName, rows or columns is null; epsName and pitchMm pass
    /// through unchanged. The order of steps matters: resolved labels must exist before the slab,
    /// summary and request steps, and the marker summaries are built once and feed both the support
    /// and the bracket requests.
    /// </summary>
    public EpsAutoModelingModelingContext BuildModelingContext(
        string epsName,
        double pitchMm,
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        IReadOnlyList<EPSAutoModelingColumnModel> columns)
    {
        ArgumentNullException.ThrowIfNull(epsName);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(columns);

        // The base floor is the last row in list order that is neither footer nor atrium and has a
        // non-blank floor, i.e. the lowest labeled floor. Its trimmed text is the base label, or
        // an empty string when no row qualifies.
        var baseFloorLabel = rows
            .LastOrDefault(row => !row.IsFooterRow && !row.IsAtrium && !string.IsNullOrWhiteSpace(row.Floor))
            ?.Floor?.Trim() ?? string.Empty;
        // Base floor elevation, handed to the calculator and also stored in the context.
        var baseFloorZMm = 0d;
        var floorZMmByFloor = _floorElevationCalculator.ComputeFloorZMmByFloor(rows, baseFloorLabel, baseFloorZMm);
        var columnKeys = new List<string>();
        // Column keys keep the order of columns, matching the columnIndex values carried by every
        // request.
        columnKeys.AddRange(columns.Select(c => c.KeyName));
        // One label per row, aligned by index with rows; footer rows hold null.
        var resolvedFloorLabels = BuildResolvedFloorLabels(rows);
        var (slabLengthMmByFloor, slabThicknessMmByFloor) = BuildSlabParametersByFloor(rows, resolvedFloorLabels);
        var floorSupportSummaries = BuildFloorSupportMarkerSummaryByFloor(rows, columns, resolvedFloorLabels);
        // Bus duct ends need both floor elevations and slab thicknesses, so this call comes after
        // both dictionaries exist.
        var busDuctRequests = BuildBusDuctPlacementRequests(rows, columns, floorZMmByFloor, slabThicknessMmByFloor, resolvedFloorLabels);
        // Support and bracket requests are derived from the same merged summaries, so a floor gets
        // the same steel type in both.
        var supportRequests = BuildSupportPlacementRequests(floorSupportSummaries);
        var floorSupportBracketRequests = BuildFloorSupportBracketPlacementRequests(rows, columns, floorSupportSummaries, resolvedFloorLabels);
        var shaftSpanRequests = BuildShaftSpanRequests(rows, columns, floorZMmByFloor, resolvedFloorLabels);
        var branchBoxRequests = BuildBranchBoxPlacementRequests(rows, columns, resolvedFloorLabels);

        return new EpsAutoModelingModelingContext(
            epsName,
            pitchMm,
            baseFloorLabel,
            baseFloorZMm,
            columnKeys,
            floorZMmByFloor,
            slabLengthMmByFloor,
            slabThicknessMmByFloor,
            busDuctRequests,
            supportRequests,
            floorSupportBracketRequests,
            shaftSpanRequests,
            branchBoxRequests);
    }

    /// <summary>
    /// Emits one span request per pair of vertically adjacent floors crossed by each in-range run
    /// of a column. Floors are ordered by ascending elevation, the run's top and bottom rows are
    /// mapped to positions in that order, and a request is added for each step from the bottom
    /// floor up to the top floor. Example: elevations B1 -3000, 1F 0, 2F 4000, 3F 8000 with a run
    /// from 3F down to 1F give (1F,2F) and (2F,3F) for that column.
    /// </summary>
    private List<EpsAutoModelingShaftSpanRequest> BuildShaftSpanRequests(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        IReadOnlyList<EPSAutoModelingColumnModel> columns,
        IReadOnlyDictionary<string, double> floorZMmByFloor,
        IReadOnlyList<string> resolvedFloorLabels)
    {
        var requests = new List<EpsAutoModelingShaftSpanRequest>();
        var orderedFloorElevations = new List<KeyValuePair<string, double>>();
        // Sorted lowest elevation first; neighbours in this list define which floors are adjacent.
        orderedFloorElevations.AddRange(floorZMmByFloor.OrderBy(kv => kv.Value));

        for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
            var column = columns[columnIndex];
            var segments = ResolveInRangeSegments(rows, column.KeyName);
            if (segments.Count == 0)
            {
                continue;
            }

            foreach (var (segmentStartRowIndex, segmentEndRowIndex) in segments)
            {
                // Narrows the run to its explicit start and end markers when present; otherwise
                // the run's own first and last rows are kept.
                var (startRowIndex, endRowIndex) = ResolveSegmentEndpoints(rows, column.KeyName, segmentStartRowIndex, segmentEndRowIndex);
                var topFloorLabel = resolvedFloorLabels[startRowIndex]?.Trim();
                var bottomFloorLabel = resolvedFloorLabels[endRowIndex]?.Trim();
                if (string.IsNullOrWhiteSpace(topFloorLabel) || string.IsNullOrWhiteSpace(bottomFloorLabel))
                {
                    continue;
                }

                // Labels are matched case-insensitively against the ordered keys; a label with no
                // elevation skips the run.
                var topIndex = orderedFloorElevations.FindIndex(item => string.Equals(item.Key, topFloorLabel, StringComparison.OrdinalIgnoreCase));
                var bottomIndex = orderedFloorElevations.FindIndex(item => string.Equals(item.Key, bottomFloorLabel, StringComparison.OrdinalIgnoreCase));
                if (topIndex < 0 || bottomIndex < 0)
                {
                    continue;
                }

                // A bottom floor above the top floor yields nothing, and equal floors give an
                // empty loop, so a run inside one floor produces no spans.
                if (bottomIndex > topIndex)
                {
                    continue;
                }

                for (var orderedIndex = bottomIndex; orderedIndex < topIndex; orderedIndex++)
                {
                    requests.Add(new EpsAutoModelingShaftSpanRequest(
                        orderedFloorElevations[orderedIndex].Key,
                        orderedFloorElevations[orderedIndex + 1].Key,
                        columnIndex));
                }
            }
        }

        return requests;
    }

    /// <summary>
    /// Builds one branch box request per branch feeder cell with a positive capacity, walking rows
    /// top-down. Each request carries a branch order equal to one plus the number of earlier rows
    /// on the same floor that held an accepted branch, so all branch cells in one row share an
    /// order. Example: on 5F, a row with branches in columns 0 and 2 gives order 1 to both, a row
    /// with none is passed over, and the next row with a branch in column 1 gets order 2.
    /// </summary>
    private List<EpsAutoModelingBranchBoxPlacementRequest> BuildBranchBoxPlacementRequests(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        IReadOnlyList<EPSAutoModelingColumnModel> columns,
        IReadOnlyList<string> resolvedFloorLabels)
    {
        var requests = new List<EpsAutoModelingBranchBoxPlacementRequest>();
        string? currentFloorLabel = null;
        var branchRowCountOnFloor = 0;

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            // A footer row ends the current floor, so the next labeled row starts counting at one
            // again.
            if (row.IsFooterRow)
            {
                currentFloorLabel = null;
                branchRowCountOnFloor = 0;
                continue;
            }

            var floorLabel = resolvedFloorLabels[rowIndex];
            // Rows below the lowest labeled row resolve to no floor; they are skipped without
            // touching the counter.
            if (string.IsNullOrWhiteSpace(floorLabel))
            {
                continue;
            }

            // A change of floor label, compared case-insensitively after trimming, resets the
            // per-floor count.
            if (!string.Equals(floorLabel.Trim(), currentFloorLabel, StringComparison.OrdinalIgnoreCase))
            {
                currentFloorLabel = floorLabel.Trim();
                branchRowCountOnFloor = 0;
            }

            var branchOrder = branchRowCountOnFloor + 1;
            var hasBranchOnRow = false;

            for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                var column = columns[columnIndex];
                var values = row.GetDetailValues(column.KeyName);
                var feederType = values.FeederType;
                var refAf = values.BranchCapacity;

                if (!EPSAutoModelingFeederType.IsBranch(feederType))
                {
                    continue;
                }

                // A branch cell whose capacity has no digits or parses to zero creates no box and
                // does not advance the order.
                var af = ParseAf(refAf);
                if (af <= 0)
                {
                    continue;
                }

                // Only an exact ordinal match of this feeder type string sets the reverse
                // bottom-unit flag; any other branch type leaves it false.
                var useReverseBottomUnit = string.Equals(feederType, "分岐(逆接続)", StringComparison.Ordinal);
                hasBranchOnRow = true;
                requests.Add(new EpsAutoModelingBranchBoxPlacementRequest(
                    floorLabel.Trim(),
                    columnIndex,
                    column.Name,
                    column.BusductType,
                    branchOrder,
                    af,
                    values.DemandFactor,
                    useReverseBottomUnit));
            }

            // The counter moves only when the row produced a request, so rows without accepted
            // branches do not use up an order number.
            if (hasBranchOnRow)
            {
                branchRowCountOnFloor = branchOrder;
            }
        }

        return requests;
    }

    /// <summary>
    /// Reads a capacity by keeping only the digit characters and parsing them as one integer.
    /// "400AF" gives 400; blank or digit-free text gives 0, and so does a digit string too large
    /// for int.
    /// </summary>
    private int ParseAf(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        var digits = new List<char>();
        digits.AddRange(text.Where(char.IsDigit));
        var normalized = new string(digits.ToArray());
        return int.TryParse(normalized, out var result) ? result : 0;
    }

    /// <summary>
    /// Resolves each row's floor by walking from the last row upward and carrying the most recent
    /// label seen. Rows with a blank floor and atrium rows take the label of the nearest labeled
    /// non-atrium row below them; footer rows get null but do not clear the carried label. Example:
    /// rows 3F, blank, atrium, 2F, footer resolve to 3F, 2F, 2F, 2F, null. Rows below the lowest
    /// labeled row stay null.
    /// </summary>
    private IReadOnlyList<string> BuildResolvedFloorLabels(IReadOnlyList<EPSAutoModelingRowModel> rows)
    {
        var result = new string?[rows.Count];
        string? inheritedFloor = null;
        for (var rowIndex = rows.Count - 1; rowIndex >= 0; rowIndex--)
        {
            var row = rows[rowIndex];
            if (row.IsFooterRow)
            {
                result[rowIndex] = null;
                continue;
            }

            if (!row.IsAtrium && !string.IsNullOrWhiteSpace(row.Floor))
            {
                inheritedFloor = row.Floor.Trim();
            }

            result[rowIndex] = inheritedFloor;
        }

        // Null entries remain for footer rows and unlabeled bottom rows despite the string element
        // type; each caller tests labels with IsNullOrWhiteSpace before use.
        return new List<string>(result!).ToArray();
    }

    /// <summary>
    /// Builds one bus duct request per in-range run of each column, with a height for each end. A
    /// run is dropped when either end row lacks a floor label, an elevation, or a cell in this
    /// column. The top end height depends on how many branch cells the top floor has in this column
    /// and on whether any branch in the table reaches 400 AF. The bottom end height depends on the
    /// end marker and on the slab of the floor above.
    /// </summary>
    private List<EpsAutoModelingBusDuctPlacementRequest> BuildBusDuctPlacementRequests(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        IReadOnlyList<EPSAutoModelingColumnModel> columns,
        IReadOnlyDictionary<string, double> floorZMmByFloor,
        IReadOnlyDictionary<string, double> slabThicknessMmByFloor,
        IReadOnlyList<string> resolvedFloorLabels)
    {
        var requests = new List<EpsAutoModelingBusDuctPlacementRequest>();
        // Branch counts and the table-wide 400 AF flag are computed once, before the column loop,
        // and reused for every run.
        var (topFloorBranchCountByFloorAndColumn, has400AfOrMoreBranchGlobally) =
            BuildTopFloorBranchCountByFloorAndColumnAndGlobalHas400AfOrMore(rows, columns, resolvedFloorLabels);

        for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
            var column = columns[columnIndex];
            var segments = ResolveInRangeSegments(rows, column.KeyName);
            if (segments.Count == 0)
            {
                continue;
            }

            foreach (var (segmentStartRowIndex, segmentEndRowIndex) in segments)
            {
                var (startRowIndex, endRowIndex) = ResolveSegmentEndpoints(rows, column.KeyName, segmentStartRowIndex, segmentEndRowIndex);
                var topFloorLabel = resolvedFloorLabels[startRowIndex];
                var bottomFloorLabel = resolvedFloorLabels[endRowIndex];
                if (string.IsNullOrWhiteSpace(topFloorLabel) || string.IsNullOrWhiteSpace(bottomFloorLabel))
                {
                    continue;
                }

                if (!floorZMmByFloor.TryGetValue(topFloorLabel, out var topFloorZMm))
                {
                    continue;
                }

                if (!floorZMmByFloor.TryGetValue(bottomFloorLabel, out var bottomFloorZMm))
                {
                    continue;
                }

                // The cells at the resolved end rows supply the markers that decide each end part
                // kind; a run whose end falls on a row without this column's cell is skipped.
                var topRowHasCell = rows[startRowIndex].Cells.TryGetValue(column.KeyName, out var topCell);
                var bottomRowHasCell = rows[endRowIndex].Cells.TryGetValue(column.KeyName, out var bottomCell);
                if (!topRowHasCell || !bottomRowHasCell)
                {
                    continue;
                }

                var topEndPartKind = ResolveEndPartKind(topCell!);
                var bottomEndPartKind = ResolveEndPartKind(bottomCell!);
                var topCableSize = ResolveCableSizeForEnd(rows[startRowIndex], column.KeyName, topEndPartKind);
                var bottomCableSize = ResolveCableSizeForEnd(rows[endRowIndex], column.KeyName, bottomEndPartKind);
                // One power factor, taken from the top end first and the bottom end second, is
                // passed for both terminals of the duct.
                var terminalPowerFactor = ResolveTerminalPowerFactor(
                    rows[startRowIndex],
                    rows[endRowIndex],
                    column.KeyName,
                    topEndPartKind,
                    bottomEndPartKind);
                var normalizedTopFloorLabel = topFloorLabel.Trim();
                // Looked up by trimmed label and column index; a top floor with no counted branch
                // in this column gives 0.
                var topFloorBranchCount = topFloorBranchCountByFloorAndColumn.TryGetValue((normalizedTopFloorLabel, columnIndex), out var branchCount)
                    ? branchCount
                    : 0;
                var topEndZMm = ResolveTopEndZMm(topEndPartKind, topFloorLabel, topFloorZMm, topFloorBranchCount, has400AfOrMoreBranchGlobally);
                var bottomEndZMm = ResolveBottomEndZMm(bottomEndPartKind, bottomFloorLabel, bottomFloorZMm, floorZMmByFloor, slabThicknessMmByFloor);

                requests.Add(new EpsAutoModelingBusDuctPlacementRequest(
                    column.KeyName,
                    columnIndex,
                    column.Name,
                    column.BusductType,
                    column.RatedCurrent,
                    column.WiringPattern,
                    bottomEndZMm,
                    topEndZMm,
                    bottomEndPartKind,
                    topEndPartKind,
                    bottomCableSize,
                    topCableSize,
                    terminalPowerFactor,
                    terminalPowerFactor));
            }
        }

        return requests;
    }

    /// <summary>
    /// Returns the trimmed cable feed-in wire size only for FEJD or FEJS ends whose feeder type is
    /// a cable feed-in. Any other end, and a null size, gives an empty string.
    /// </summary>
    private string ResolveCableSizeForEnd(
        EPSAutoModelingRowModel row,
        string columnKey,
        EpsAutoModelingBusDuctEndPartKind endPartKind)
    {
        if (endPartKind != EpsAutoModelingBusDuctEndPartKind.Fejd
            && endPartKind != EpsAutoModelingBusDuctEndPartKind.Fejs)
        {
            return string.Empty;
        }

        var values = row.GetDetailValues(columnKey);
        if (!EPSAutoModelingFeederType.IsCableFeedIn(values.FeederType))
        {
            return string.Empty;
        }

        return values.CableFeedInWireSize?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Prefers the top end's power factor, then the bottom end's. Each is non-empty only for a
    /// cable feed-in end, so a duct with neither falls back to the literal "1".
    /// </summary>
    private string ResolveTerminalPowerFactor(
        EPSAutoModelingRowModel topRow,
        EPSAutoModelingRowModel bottomRow,
        string columnKey,
        EpsAutoModelingBusDuctEndPartKind topEndPartKind,
        EpsAutoModelingBusDuctEndPartKind bottomEndPartKind)
    {
        var topCosphi = ResolvePowerFactorForCableFeedInEnd(topRow, columnKey, topEndPartKind);
        if (!string.IsNullOrWhiteSpace(topCosphi))
        {
            return topCosphi;
        }

        var bottomCosphi = ResolvePowerFactorForCableFeedInEnd(bottomRow, columnKey, bottomEndPartKind);
        if (!string.IsNullOrWhiteSpace(bottomCosphi))
        {
            return bottomCosphi;
        }

        return "1";
    }

    /// <summary>
    /// Same checks as ResolveCableSizeForEnd, but returns the trimmed power factor text instead of
    /// the wire size.
    /// </summary>
    private string ResolvePowerFactorForCableFeedInEnd(
        EPSAutoModelingRowModel row,
        string columnKey,
        EpsAutoModelingBusDuctEndPartKind endPartKind)
    {
        if (endPartKind != EpsAutoModelingBusDuctEndPartKind.Fejd
            && endPartKind != EpsAutoModelingBusDuctEndPartKind.Fejs)
        {
            return string.Empty;
        }

        var values = row.GetDetailValues(columnKey);
        if (!EPSAutoModelingFeederType.IsCableFeedIn(values.FeederType))
        {
            return string.Empty;
        }

        return values.PowerFactor?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Counts accepted branch cells (branch feeder type and capacity above zero) per trimmed floor
    /// label and column index. It covers every non-footer row with a floor label, atrium rows
    /// included, and the tuple keys compare labels case-sensitively. The flag turns true once any
    /// counted branch, on any floor or column, parses to 400 or more. Example: two branch rows on
    /// 3F in column 1 give (3F,1) = 2.
    /// </summary>
    private (Dictionary<(string FloorLabel, int ColumnIndex), int> TopFloorBranchCountByFloorAndColumn, bool Has400AfOrMoreBranchGlobally)
        BuildTopFloorBranchCountByFloorAndColumnAndGlobalHas400AfOrMore(
            IReadOnlyList<EPSAutoModelingRowModel> rows,
            IReadOnlyList<EPSAutoModelingColumnModel> columns,
            IReadOnlyList<string> resolvedFloorLabels)
    {
        var branchCountByFloorAndColumn = new Dictionary<(string FloorLabel, int ColumnIndex), int>();
        var has400AfOrMoreBranchGlobally = false;

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            if (row.IsFooterRow)
            {
                continue;
            }

            var resolvedFloorLabel = resolvedFloorLabels[rowIndex];
            if (string.IsNullOrWhiteSpace(resolvedFloorLabel))
            {
                continue;
            }

            var normalizedFloorLabel = resolvedFloorLabel.Trim();
            for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                var column = columns[columnIndex];
                var values = row.GetDetailValues(column.KeyName);
                var feederType = values.FeederType;
                var refAf = values.BranchCapacity;

                if (!EPSAutoModelingFeederType.IsBranch(feederType))
                {
                    continue;
                }

                var af = ParseAf(refAf);
                if (af <= 0)
                {
                    continue;
                }

                var key = (normalizedFloorLabel, columnIndex);
                if (branchCountByFloorAndColumn.TryGetValue(key, out var currentCount))
                {
                    branchCountByFloorAndColumn[key] = currentCount + 1;
                }
                else
                {
                    branchCountByFloorAndColumn[key] = 1;
                }

                if (af >= 400)
                {
                    has400AfOrMoreBranchGlobally = true;
                }
            }
        }

        return (branchCountByFloorAndColumn, has400AfOrMoreBranchGlobally);
    }

    /// <summary>
    /// Finds runs of consecutive in-range cells in one column, scanning rows top-down and stopping
    /// at the first footer row. Rows lacking a cell for the column are passed over without ending a
    /// run, so a run may end on such a row. Example: in-range cells at rows 2 and 3, no cell at row
    /// 4 and an out-of-range cell at row 5 give (2,4). A run still open when the scan finishes ends
    /// at the last non-footer row.
    /// </summary>
    private List<(int StartRowIndex, int EndRowIndex)> ResolveInRangeSegments(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        string columnKey)
    {
        var segments = new List<(int StartRowIndex, int EndRowIndex)>();
        int? segmentStartRowIndex = null;

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            if (row.IsFooterRow)
            {
                if (segmentStartRowIndex != null && segmentStartRowIndex.Value <= rowIndex - 1)
                {
                    segments.Add((segmentStartRowIndex.Value, rowIndex - 1));
                }

                segmentStartRowIndex = null;
                // Rows after the first footer are never scanned, even if more table rows follow.
                break;
            }

            if (!row.Cells.TryGetValue(columnKey, out var cell))
            {
                continue;
            }

            if (cell.IsInRange)
            {
                segmentStartRowIndex ??= rowIndex;
                continue;
            }

            if (segmentStartRowIndex != null)
            {
                segments.Add((segmentStartRowIndex.Value, rowIndex - 1));
                segmentStartRowIndex = null;
            }
        }

        if (segmentStartRowIndex != null)
        {
            var lastRowIndex = rows.Count - 1;
            while (lastRowIndex >= 0 && rows[lastRowIndex].IsFooterRow)
            {
                lastRowIndex--;
            }

            if (segmentStartRowIndex.Value <= lastRowIndex)
            {
                segments.Add((segmentStartRowIndex.Value, lastRowIndex));
            }
        }

        return segments;
    }

    /// <summary>
    /// Within a run, moves the start to the first cell flagged IsStart, scanning downward, and the
    /// end to the last cell flagged IsEnd, scanning upward. Without such flags the run bounds are
    /// kept. The two searches are independent of each other.
    /// </summary>
    private (int StartRowIndex, int EndRowIndex) ResolveSegmentEndpoints(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        string columnKey,
        int segmentStartRowIndex,
        int segmentEndRowIndex)
    {
        var resolvedStartRowIndex = segmentStartRowIndex;
        var resolvedEndRowIndex = segmentEndRowIndex;

        for (var rowIndex = segmentStartRowIndex; rowIndex <= segmentEndRowIndex; rowIndex++)
        {
            if (!rows[rowIndex].Cells.TryGetValue(columnKey, out var cell))
            {
                continue;
            }

            if (cell.IsStart)
            {
                resolvedStartRowIndex = rowIndex;
                break;
            }
        }

        for (var rowIndex = segmentEndRowIndex; rowIndex >= segmentStartRowIndex; rowIndex--)
        {
            if (!rows[rowIndex].Cells.TryGetValue(columnKey, out var cell))
            {
                continue;
            }

            if (cell.IsEnd)
            {
                resolvedEndRowIndex = rowIndex;
                break;
            }
        }

        return (resolvedStartRowIndex, resolvedEndRowIndex);
    }

    /// <summary>
    /// Maps the cell marker text, compared case-insensitively, to an end part kind: "D" to Ded,
    /// "FEJD" to Fejd, the side-entry flag or "FEJS" to Fejs, and anything else to None. The checks
    /// run in this order, so a cell with text "D" and the side-entry flag is Ded.
    /// </summary>
    private EpsAutoModelingBusDuctEndPartKind ResolveEndPartKind(EPSAutoModelingCellModel cell)
    {
        if (string.Equals(cell.MarkerText, "D", StringComparison.OrdinalIgnoreCase))
        {
            return EpsAutoModelingBusDuctEndPartKind.Ded;
        }

        if (string.Equals(cell.MarkerText, "FEJD", StringComparison.OrdinalIgnoreCase))
        {
            return EpsAutoModelingBusDuctEndPartKind.Fejd;
        }

        if (cell.IsSideEntryMarker || string.Equals(cell.MarkerText, "FEJS", StringComparison.OrdinalIgnoreCase))
        {
            return EpsAutoModelingBusDuctEndPartKind.Fejs;
        }

        return EpsAutoModelingBusDuctEndPartKind.None;
    }

    /// <summary>
    /// Collects per-row horizontal marker runs for every labeled row that is neither footer nor
    /// atrium. It then merges runs that share floor label, model type and exact column span; tuple
    /// grouping matches labels and types case-sensitively. Runs on the same floor with different
    /// spans stay separate.
    /// </summary>
    private List<EpsAutoModelingFloorSupportMarkerSummary> BuildFloorSupportMarkerSummaryByFloor(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        IReadOnlyList<EPSAutoModelingColumnModel> columns,
        IReadOnlyList<string> resolvedFloorLabels)
    {
        var rawSummaries = new List<EpsAutoModelingFloorSupportMarkerSummary>();

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            if (row.IsFooterRow || row.IsAtrium)
            {
                continue;
            }

            var floorLabel = resolvedFloorLabels[rowIndex];
            if (string.IsNullOrWhiteSpace(floorLabel))
            {
                continue;
            }

            rawSummaries.AddRange(BuildSummariesForRow(floorLabel, row, columns));
        }

        var mergedSummaries = new List<EpsAutoModelingFloorSupportMarkerSummary>();
        mergedSummaries.AddRange(rawSummaries
            .GroupBy(summary => (summary.FloorLabel, summary.ModelType, summary.MinColumnIndex, summary.MaxColumnIndex))
            .Select(group =>
            {
                // The group's first summary is reused as the merged result and takes on the marker
                // flags of the others; it is the same object held in rawSummaries.
                var merged = group.First();
                foreach (var item in group.Skip(1))
                {
                    if (item.HasFixed)
                    {
                        merged.ApplyMarker(EPSAutoModelingFloorBottomMarkerKind.FixedSupportMaterial);
                    }

                    if (item.HasSpring)
                    {
                        merged.ApplyMarker(EPSAutoModelingFloorBottomMarkerKind.SpringSupportMaterial);
                    }

                    if (item.HasMid)
                    {
                        merged.ApplyMarker(EPSAutoModelingFloorBottomMarkerKind.MidSupportMaterial);
                    }
                }

                return merged;
            }));

        return mergedSummaries;
    }

    /// <summary>
    /// Splits one row into runs of adjacent columns that carry a floor-bottom marker and share a
    /// bus duct type (ordinal compare). A missing cell, a None marker or a type change starts a new
    /// run. Example: columns 0 and 1 of type A marked, column 2 of type B marked, column 3 unmarked
    /// and column 4 of type A marked give A 0-1, B 2-2 and A 4-4.
    /// </summary>
    private List<EpsAutoModelingFloorSupportMarkerSummary> BuildSummariesForRow(
        string floorLabel,
        EPSAutoModelingRowModel row,
        IReadOnlyList<EPSAutoModelingColumnModel> columns)
    {
        var summaries = new List<EpsAutoModelingFloorSupportMarkerSummary>();
        EpsAutoModelingFloorSupportMarkerSummary? currentSummary = null;

        for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
            var column = columns[columnIndex];
            if (!row.Cells.TryGetValue(column.KeyName, out var cell))
            {
                currentSummary = null;
                continue;
            }

            var markerKind = cell.FloorBottomMarkerKind;
            if (markerKind == EPSAutoModelingFloorBottomMarkerKind.None)
            {
                currentSummary = null;
                continue;
            }

            var canExtendCurrent =
                currentSummary != null
                && string.Equals(currentSummary.ModelType, column.BusductType, StringComparison.Ordinal)
                && currentSummary.MaxColumnIndex + 1 == columnIndex;

            if (!canExtendCurrent)
            {
                currentSummary = new EpsAutoModelingFloorSupportMarkerSummary(
                    floorLabel,
                    column.BusductType,
                    columnIndex,
                    columnIndex);
                summaries.Add(currentSummary);
            }
            else
            {
                currentSummary!.ExtendToColumn(columnIndex);
            }

            // Every marker in the run is recorded on its summary, so one run can carry several
            // marker kinds.
            currentSummary.ApplyMarker(markerKind);
        }

        return summaries;
    }

    /// <summary>
    /// Produces one support request per floor, grouping summaries case-insensitively. Each request
    /// spans from the lowest to the highest marked column across all of that floor's runs and
    /// types. The system count includes unmarked columns between runs: runs 0-1 and 4-4 give
    /// columns 0 to 4 and a count of 5. The label comes from the run with the lowest start column,
    /// and the steel type from all runs on the floor.
    /// </summary>
    private List<EpsAutoModelingSupportPlacementRequest> BuildSupportPlacementRequests(
        IReadOnlyList<EpsAutoModelingFloorSupportMarkerSummary> summaries)
    {
        var requests = new List<EpsAutoModelingSupportPlacementRequest>();
        foreach (var floorGroup in summaries.GroupBy(summary => summary.FloorLabel, StringComparer.OrdinalIgnoreCase))
        {
            var floorSummaries = new List<EpsAutoModelingFloorSupportMarkerSummary>();
            floorSummaries.AddRange(floorGroup);
            var first = floorSummaries.OrderBy(summary => summary.MinColumnIndex).First();
            var minColumnIndex = floorSummaries.Min(summary => summary.MinColumnIndex);
            var maxColumnIndex = floorSummaries.Max(summary => summary.MaxColumnIndex);
            var systemCount = maxColumnIndex - minColumnIndex + 1;
            var supportSteelType = ResolveSupportSteelType(floorSummaries);
            requests.Add(new EpsAutoModelingSupportPlacementRequest(
                first.FloorLabel,
                supportSteelType,
                minColumnIndex,
                maxColumnIndex,
                systemCount));
        }

        return requests;
    }

    /// <summary>
    /// Builds one bracket request per marked column position, keyed by floor, model type, run start
    /// column and offset within the run. Floor and type are upper-cased for the key. Each marked
    /// cell is matched to the first summary in list order with the same floor (case-insensitive),
    /// the same type (ordinal) and a span containing its column. When several rows of a floor hit
    /// the same key, the higher-priority marker wins (spring over fixed over mid); on a tie the
    /// earlier row is kept.
    /// </summary>
    private List<EpsAutoModelingFloorSupportBracketPlacementRequest> BuildFloorSupportBracketPlacementRequests(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        IReadOnlyList<EPSAutoModelingColumnModel> columns,
        IReadOnlyList<EpsAutoModelingFloorSupportMarkerSummary> summaries,
        IReadOnlyList<string> resolvedFloorLabels)
    {
        var supportTypeByFloor = BuildSupportSteelTypeByFloor(summaries);
        var requestByKey = new Dictionary<
            (string FloorLabel, string ModelType, int SpanStartColumnIndex, int IndexWithinSpan),
            EpsAutoModelingFloorSupportBracketPlacementRequest>();

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            if (row.IsFooterRow || row.IsAtrium)
            {
                continue;
            }

            var floorLabel = resolvedFloorLabels[rowIndex];
            if (string.IsNullOrWhiteSpace(floorLabel))
            {
                continue;
            }

            // Floors missing from the steel-type map have no summaries, so they produce no
            // brackets.
            if (!supportTypeByFloor.TryGetValue(floorLabel.Trim(), out var supportSteelType))
            {
                continue;
            }

            for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                var column = columns[columnIndex];
                if (!row.Cells.TryGetValue(column.KeyName, out var cell))
                {
                    continue;
                }

                var markerKind = cell.FloorBottomMarkerKind;
                if (markerKind == EPSAutoModelingFloorBottomMarkerKind.None)
                {
                    continue;
                }

                var summary = summaries.FirstOrDefault(candidate =>
                    string.Equals(candidate.FloorLabel, floorLabel, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(candidate.ModelType, column.BusductType, StringComparison.Ordinal)
                    && candidate.ContainsColumnIndex(columnIndex));
                if (summary == null)
                {
                    continue;
                }

                var systemCount = summary.GetSystemCount();
                var indexWithinSpan = columnIndex - summary.MinColumnIndex;
                // Offsets outside 0 to the summary's system count minus one are dropped.
                if (indexWithinSpan < 0 || indexWithinSpan >= systemCount)
                {
                    continue;
                }

                var normalizedFloorLabel = floorLabel.Trim().ToUpperInvariant();
                var normalizedModelType = summary.ModelType.Trim().ToUpperInvariant();
                var request = new EpsAutoModelingFloorSupportBracketPlacementRequest(
                    floorLabel,
                    columnIndex,
                    column.Name,
                    summary.ModelType,
                    markerKind,
                    supportSteelType,
                    indexWithinSpan,
                    systemCount,
                    column.RatedCurrent,
                    column.WiringPattern);

                var key = (normalizedFloorLabel, normalizedModelType, summary.MinColumnIndex, indexWithinSpan);
                if (!requestByKey.TryGetValue(key, out var existing)
                    || CompareMarkerPriority(existing.MarkerKind, request.MarkerKind) < 0)
                {
                    requestByKey[key] = request;
                }
            }
        }

        var result = new List<EpsAutoModelingFloorSupportBracketPlacementRequest>();
        // The result is ordered by floor and type (both case-insensitive), then by column and
        // system index, whatever the row order was.
        result.AddRange(requestByKey.Values
            .OrderBy(r => r.FloorLabel, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.ModelType, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.ColumnIndex)
            .ThenBy(r => r.SystemIndex));
        return result;
    }

    /// <summary>
    /// Maps each floor, case-insensitively, to the steel type chosen from all its summaries; the
    /// key is the label text of the group's first summary.
    /// </summary>
    private Dictionary<string, EpsAutoModelingSupportSteelType> BuildSupportSteelTypeByFloor(
        IReadOnlyList<EpsAutoModelingFloorSupportMarkerSummary> summaries)
    {
        var byFloor = new Dictionary<string, EpsAutoModelingSupportSteelType>(StringComparer.OrdinalIgnoreCase);
        foreach (var floorGroup in summaries.GroupBy(summary => summary.FloorLabel, StringComparer.OrdinalIgnoreCase))
        {
            var floorSummaries = new List<EpsAutoModelingFloorSupportMarkerSummary>();
            floorSummaries.AddRange(floorGroup);
            byFloor[floorGroup.Key] = ResolveSupportSteelType(floorSummaries);
        }

        return byFloor;
    }

    /// <summary>
    /// Positive when left outranks right, negative when right outranks left, and zero on equal
    /// priority.
    /// </summary>
    private int CompareMarkerPriority(
        EPSAutoModelingFloorBottomMarkerKind left,
        EPSAutoModelingFloorBottomMarkerKind right)
    {
        return GetMarkerPriority(left).CompareTo(GetMarkerPriority(right));
    }

    /// <summary>
    /// Spring ranks 3, fixed 2 and mid 1; any other kind ranks 0.
    /// </summary>
    private int GetMarkerPriority(EPSAutoModelingFloorBottomMarkerKind kind)
    {
        return kind switch
        {
            EPSAutoModelingFloorBottomMarkerKind.SpringSupportMaterial => 3,
            EPSAutoModelingFloorBottomMarkerKind.FixedSupportMaterial => 2,
            EPSAutoModelingFloorBottomMarkerKind.MidSupportMaterial => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Fixed or spring markers without mid give FixedSp, and mid markers without fixed or spring
    /// give Mid. Both groups together, or no markers at all (including an empty list), give Mixed.
    /// </summary>
    private EpsAutoModelingSupportSteelType ResolveSupportSteelType(
        IReadOnlyList<EpsAutoModelingFloorSupportMarkerSummary> summaries)
    {
        var hasFixed = summaries.Any(summary => summary.HasFixed);
        var hasSpring = summaries.Any(summary => summary.HasSpring);
        var hasMid = summaries.Any(summary => summary.HasMid);
        var hasFixedOrSpring = hasFixed || hasSpring;

        if (!hasMid && hasFixedOrSpring)
        {
            return EpsAutoModelingSupportSteelType.FixedSp;
        }

        if (hasMid && !hasFixedOrSpring)
        {
            return EpsAutoModelingSupportSteelType.Mid;
        }

        return EpsAutoModelingSupportSteelType.Mixed;
    }

    /// <summary>
    /// Every end kind starts at floor + 1000 when the top floor has no branch on this column.
    /// </summary>
    private double ResolveTopEndZMm(
        EpsAutoModelingBusDuctEndPartKind topEndKind,
        string topFloorLabel,
        double topFloorZMm,
        int topFloorBranchCount,
        bool globalHas400AfOrMore)
    {
        if (topEndKind == EpsAutoModelingBusDuctEndPartKind.Ded
            || topEndKind == EpsAutoModelingBusDuctEndPartKind.Dej)
        {
            if (topFloorBranchCount <= 0)
            {
                return topFloorZMm + 1000d;
            }

            if (topFloorBranchCount == 1)
            {
                return topFloorZMm + 2000d;
            }

            // With two or more branches the height grows by one spacing per branch after the
            // first, plus 500. The spacing is 1175 mm when any branch in the table reaches 400 AF,
            // else 1000 mm. Example: three branches give floor + 3500, or floor + 3850 with a 400
            // AF branch; two give 2500 or 2675.
            var spacing = globalHas400AfOrMore ? 1175d : 1000d;
            return topFloorZMm + 1000d + spacing * (topFloorBranchCount - 1) + 500d;
        }

        if (topEndKind == EpsAutoModelingBusDuctEndPartKind.Fejd
            || topEndKind == EpsAutoModelingBusDuctEndPartKind.Fejs)
        {
            if (topFloorBranchCount <= 0)
            {
                return topFloorZMm + 1000d;
            }

            if (topFloorBranchCount == 1)
            {
                return topFloorZMm + 2000d;
            }

            var spacing = globalHas400AfOrMore ? 1175d : 1000d;
            return topFloorZMm + 1000d + spacing * (topFloorBranchCount - 1) + 500d;
        }

        // Any other end kind, None included, stays at floor + 1000 whatever the branch count.
        return topFloorZMm + 1000d;
    }

    /// <summary>
    /// A D end sits 50 mm above its floor. A FEJD or FEJS end is placed below the next floor up, at
    /// that floor's elevation minus its slab thickness (0 when unknown) minus 500. Example: bottom
    /// 1F at 0 and next floor 2F at 4000 with a 200 mm slab give 3300. With no higher floor the end
    /// stays at the floor elevation, and every other kind gets floor + 50.
    /// </summary>
    private double ResolveBottomEndZMm(
        EpsAutoModelingBusDuctEndPartKind bottomEndKind,
        string bottomFloorLabel,
        double baseBottomZMm,
        IReadOnlyDictionary<string, double> floorZMmByFloor,
        IReadOnlyDictionary<string, double> slabThicknessMmByFloor)
    {
        if (bottomEndKind == EpsAutoModelingBusDuctEndPartKind.Ded)
        {
            return baseBottomZMm + 50d;
        }

        if (bottomEndKind == EpsAutoModelingBusDuctEndPartKind.Fejd
            || bottomEndKind == EpsAutoModelingBusDuctEndPartKind.Fejs)
        {
            if (TryResolveNextFloorLabel(bottomFloorLabel, floorZMmByFloor, out var nextFloorLabel)
                && nextFloorLabel != null
                && floorZMmByFloor.TryGetValue(nextFloorLabel, out var nextFloorTopZMm))
            {
                var nextSlabThicknessMm = slabThicknessMmByFloor.TryGetValue(nextFloorLabel, out var thickness) ? thickness : 0d;
                return nextFloorTopZMm - nextSlabThicknessMm - 500d;
            }

            return baseBottomZMm;
        }

        return baseBottomZMm + 50d;
    }

    /// <summary>
    /// Picks the floor with the lowest elevation strictly above the current one, so floors at the
    /// same elevation are never chosen. Returns false with a null label when the current floor has
    /// no elevation or nothing lies above it.
    /// </summary>
    private bool TryResolveNextFloorLabel(
        string currentFloorLabel,
        IReadOnlyDictionary<string, double> floorZMmByFloor,
        out string? nextFloorLabel)
    {
        nextFloorLabel = null;
        if (!floorZMmByFloor.TryGetValue(currentFloorLabel, out var currentFloorTopZMm))
        {
            return false;
        }

        nextFloorLabel = floorZMmByFloor
            .Where(pair => pair.Value > currentFloorTopZMm)
            .OrderBy(pair => pair.Value)
            .Select(pair => pair.Key)
            .FirstOrDefault();
        return !string.IsNullOrWhiteSpace(nextFloorLabel);
    }
    /// <summary>
    /// Reads slab length and thickness per resolved floor label from rows that are neither footer
    /// nor atrium, skipping NaN values. When several rows resolve to one floor, each later row
    /// overwrites the earlier value, so the lowest row of that floor with a value wins. Dictionary
    /// lookups ignore case.
    /// </summary>
    private (IReadOnlyDictionary<string, double> SlabLengthMmByFloor, IReadOnlyDictionary<string, double> SlabThicknessMmByFloor) BuildSlabParametersByFloor(
        IReadOnlyList<EPSAutoModelingRowModel> rows,
        IReadOnlyList<string> resolvedFloorLabels)
    {
        var slabLengthMmByFloor = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var slabThicknessMmByFloor = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            if (row.IsFooterRow || row.IsAtrium)
            {
                continue;
            }

            var floorLabel = resolvedFloorLabels[rowIndex];
            if (string.IsNullOrWhiteSpace(floorLabel))
            {
                continue;
            }

            if (!double.IsNaN(row.SlMm))
            {
                slabLengthMmByFloor[floorLabel] = row.SlMm;
            }

            if (!double.IsNaN(row.SlabThicknessMm))
            {
                slabThicknessMmByFloor[floorLabel] = row.SlabThicknessMm;
            }
        }

        return (slabLengthMmByFloor, slabThicknessMmByFloor);
    }
}
