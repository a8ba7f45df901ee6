/*
 * Sets the drawing state of grid cells from a row's feeder type and branch capacity, and resets
 * that state across a whole table. ApplyFeederTypeVisual clears a cell, then maps each known
 * Japanese feeder-type label to range, cut, marker and tap-direction values.
 * ApplyBranchCapacityVisual shows a capacity label only when the cell reports HasTap.
 * ResetAllCells sets every listed field back to its empty or none value.
 */
using System;
using System.Collections.Generic;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling;

public sealed class EPSAutoModelingCellVisualService
{
    public void ApplyFeederTypeVisual(EPSAutoModelingCellModel cell, string? feederType)
    {
        ArgumentNullException.ThrowIfNull(cell);

        // Clearing first means null, or a label not listed below, leaves the cell reset and out of
        // range.
        cell.Clear();

        switch (feederType)
        {
            // Both end labels use marker D, but only the upper-end label sets a cut.
            case "エンド(上端)":
                cell.IsInRange = true;
                cell.Cut = EPSAutoModelingLineCut.UpperEnd;
                cell.MarkerKind = EPSAutoModelingMarkerKind.D;
                break;
            case "エンド(下端)":
                cell.IsInRange = true;
                cell.MarkerKind = EPSAutoModelingMarkerKind.D;
                break;
            // This label only marks the cell as in range, with no cut, marker or tap.
            case "フィーダ":
                cell.IsInRange = true;
                break;
            case "下面入線(上端)":
                cell.IsInRange = true;
                cell.Cut = EPSAutoModelingLineCut.UpperEnd;
                cell.MarkerKind = EPSAutoModelingMarkerKind.Fejd;
                break;
            case "下面入線(下端)":
                cell.IsInRange = true;
                cell.Cut = EPSAutoModelingLineCut.LowerEnd;
                cell.MarkerKind = EPSAutoModelingMarkerKind.Fejd;
                break;
            case "側面入線(上端)":
                cell.IsInRange = true;
                cell.Cut = EPSAutoModelingLineCut.UpperEnd;
                cell.MarkerKind = EPSAutoModelingMarkerKind.Side;
                break;
            case "側面入線(下端)":
                cell.IsInRange = true;
                cell.Cut = EPSAutoModelingLineCut.LowerEnd;
                cell.MarkerKind = EPSAutoModelingMarkerKind.Side;
                break;
            // The two branch labels differ only in tap direction: Normal or Reverse.
            case "分岐(正接続)":
                cell.IsInRange = true;
                cell.TapDirection = EPSAutoModelingTapDirection.Normal;
                break;
            case "分岐(逆接続)":
                cell.IsInRange = true;
                cell.TapDirection = EPSAutoModelingTapDirection.Reverse;
                break;
        }
    }

    public void ApplyBranchCapacityVisual(EPSAutoModelingCellModel cell, string? branchCapacity)
    {
        ArgumentNullException.ThrowIfNull(cell);

        // Without a tap, the label is emptied whatever capacity is given.
        if (!cell.HasTap)
        {
            cell.TapLabel = string.Empty;
            return;
        }

        // Removes every "AF" ignoring case, so "225AF" becomes "225". Blank input gives an empty
        // label.
        cell.TapLabel = string.IsNullOrWhiteSpace(branchCapacity)
            ? string.Empty
            : branchCapacity.Replace("AF", string.Empty, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Assigns each visual field explicitly on every cell of every row. This includes the start and
    /// end flags, the floor-bottom marker and the footer text, which ApplyFeederTypeVisual never
    /// sets.
    /// </summary>
    public void ResetAllCells(IReadOnlyList<EPSAutoModelingRowModel> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        foreach (var row in rows)
        {
            foreach (var cell in row.Cells.Values)
            {
                cell.IsInRange = false;
                cell.IsStart = false;
                cell.IsEnd = false;
                cell.TapDirection = EPSAutoModelingTapDirection.None;
                cell.TapLabel = string.Empty;
                cell.MarkerKind = EPSAutoModelingMarkerKind.None;
                cell.Cut = EPSAutoModelingLineCut.None;
                cell.FloorBottomMarkerKind = EPSAutoModelingFloorBottomMarkerKind.None;
                cell.FooterText = string.Empty;
            }
        }
    }
}
