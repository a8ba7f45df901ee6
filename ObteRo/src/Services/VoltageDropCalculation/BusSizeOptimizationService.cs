/*
 * Picks the first candidate bus duct size for the terminal's phase under which every marked detail
 * row keeps its voltage drop rate within its allowable rate. Rows are checked in table order while
 * the drop accumulates from the feed-in box row's total. It then writes that size, with the last
 * looked-up resistance and reactance, into those rows. MainRows is read at the same index as
 * DetailTable.
 */
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;
using System.Linq;

namespace ObteRo.Services.VoltageDropCalculation
{
    public class BusSizeOptimizationService : IBusSizeOptimizationService
    {
        public void OptimizeBusSize(BusSizeOptimizationData data)
        {
            // A missing terminal part or any phase other than Single or Three yields an empty
            // list, and the method then leaves the table unchanged.
            var list = data.TerminalPart?.Phase switch
            {
                TerminalPartModel.PhaseType.Single => data.OptimizeSinglePhaseList,
                TerminalPartModel.PhaseType.Three => data.OptimizeThreePhaseList,
                _ => []
            };
            if (list.Count == 0)
            {
                return;
            }
            var initialPhaseVoltage = data.DetailTable.FirstOrDefault(r => r.IsCableFeedInBoxRow())?.VoltageDropTotal ?? 0.0;
            var finalDirectSize = string.Empty;
            var finalResist = double.NaN;
            var finalReact = double.NaN;
            // 最適なサイズが見つかるまでループ
            foreach (var busSize in list)
            {
                finalDirectSize = busSize;
                var accumulativeVoltageDrop = initialPhaseVoltage;
                var isSizesSuitable = true;
                for (var k = 0; k < data.DetailTable.Count; k++)
                {
                    if (ShouldSkipRow(data, k))
                    {
                        continue;
                    }
                    // Dictionary from the table data
                    var dataKey = ((int)data.DetailTable[k].Phase).ToString() + data.DetailTable[k].BusductSpec + busSize;
                    (finalResist, finalReact) = data.BusDuctDict[dataKey];
                    var (voltageDropRate, currentVoltageDrop) =
                        data.DetailTable[k].CulculateVoltageDropRate(finalResist, finalReact, accumulativeVoltageDrop);
                    var standardDropRate = data.DetailTable[k].AllowableVoltageDropRate;
                    var standardCurrent = data.DetailTable[k].BusLoadCurrent;
                    // The size string also serves as the allowable current; a size that is not
                    // numeric rejects this candidate and the next one is tried.
                    if (!double.TryParse(busSize, out var currentAllowance))
                    {
                        // 文字列が数値に変換できない場合の処理
                        isSizesSuitable = false;
                        break;
                    }
                    var isDropWithinLimit = voltageDropRate <= standardDropRate;
                    // The drop rate may equal the allowable rate, but the current must be strictly
                    // lower: with size 400, a load of 380 passes and 400 fails.
                    var isCurrentWithinLimit = standardCurrent < currentAllowance;
                    if (!isDropWithinLimit || !isCurrentWithinLimit)
                    {
                        isSizesSuitable = false;
                        break;
                    }
                    accumulativeVoltageDrop += currentVoltageDrop;
                }
                // If no candidate passes, the loop ends on the last size in the list, and that
                // size is still written below.
                if (isSizesSuitable)
                {
                    break;
                }
            }
            for (var rowIndex = 0; rowIndex < data.DetailTable.Count; rowIndex++)
            {
                if (ShouldSkipRow(data, rowIndex))
                {
                    continue;
                }
                data.DetailTable[rowIndex].BusductSize = finalDirectSize;
                data.DetailTable[rowIndex].ResistanceValue = finalResist;
                data.DetailTable[rowIndex].ReactanceValue = finalReact;
            }
        }

        // 行の最適化をスキップするか判定する（列が選択されていない場合、選択列のセルがない行、矢印表示されていない行）
        private bool ShouldSkipRow(BusSizeOptimizationData data, int rowIndex)
        {
            if (data.SelectedColumn == null)
            {
                return true;
            }
            // The cell is looked up by the selected column's string form; rows lacking it, or
            // whose cell is null or has no visible mark, are skipped.
            if (!data.MainRows[rowIndex].Cells.TryGetValue(data.SelectedColumn.ToString(), out var existingCell))
            {
                return true;
            }
            return existingCell == null || !existingCell.IsMarkVisible;
        }
        
    }
}
