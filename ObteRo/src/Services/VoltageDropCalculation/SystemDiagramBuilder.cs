/*
 * Builds the row models for a voltage-drop system diagram grid: main rows (merged TR rows, feed-in
 * rows, load rows, empty floor rows), footer rows, and the TR label and line flags drawn on them.
 * Every row holds its own dictionary of cells keyed by the string form of each start terminal
 * part's ElementId, so all rows share one column set. BuildMainRows decides per TR whether its
 * label sits above or below its systems and records this per system number in _labelPosBySystem.
 * It also records feed-in columns in topIndexes and bottomIndexes, which SetFeedinColumn reads to
 * draw dotted lines before floor labels are set. BuildFooterRows fills per-system footer cells,
 * caching system load capacity and summing it per TR group. ApplyTrMarkers runs on already built
 * main rows, taking bottom-most group keys from FindBottomMostTrGroupKeys, to place TR labels,
 * short lines and vertical lines.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ObteRo.Services.VoltageDropCalculation
{
    /// <summary>
    /// Instance state persists between calls: BuildMainRows resets the four index lists, but
    /// _labelPosBySystem is only added to or overwritten, so an instance keeps system label
    /// positions from earlier builds for systems not seen again.
    /// </summary>
    public class SystemDiagramBuilder : ISystemDiagramBuilder
    {

        private readonly ITrDefinitionProvider _trProvider;
        private readonly IEpsDefinitionProvider _epsProvider;
        private readonly ILoadDefinitionProvider _loadProvider;
        private readonly ITerminalPartProvider _terminalPartProvider;
        private readonly IFooterDefinitionProvider _footerProvider;
        private readonly IFooterValueBuilder _footerValueProvider;
        private readonly IFloorService _floorService;
        /// <summary>
        /// Column keys (ElementId strings) of feed-in cells whose TR label is Top, filled in
        /// BuildMainRows and read by SetFeedinColumn; null means no such column, and a key may
        /// appear more than once.
        /// </summary>
        private List<string> topIndexes = null;
        /// <summary>
        /// Same as topIndexes for feed-in cells whose TR label is Bottom.
        /// </summary>
        private List<string> bottomIndexes = null;
        /// <summary>
        /// Keys of bottom columns whose feed-in box has already been passed while SetFeedinColumn
        /// walks rows from top to bottom; rows after that point get dotted lines in that column.
        /// </summary>
        private List<string> bottomFlagList = null;
        /// <summary>
        /// Keys of top columns whose feed-in box has already been passed in SetFeedinColumn; once a
        /// key is here, later rows get no more dotted lines in that column.
        /// </summary>
        private List<string> topSkipList = null;
        /// <summary>
        /// System number to label position of the TR that feeds it, written in BuildMainRows and
        /// passed to SortLoadAndFeedInRows.
        /// </summary>
        private readonly Dictionary<string, TrLabelPosition> _labelPosBySystem;

        public SystemDiagramBuilder(
     ITrDefinitionProvider trProvider,
     IEpsDefinitionProvider epsProvider,
     ILoadDefinitionProvider loadProvider,
     ITerminalPartProvider terminalPartProvider,
     IFooterDefinitionProvider footerProvider,
     IFooterValueBuilder footerValueBuilder,
          IFloorService floorService
     )
        {
            _trProvider = trProvider;
            _epsProvider = epsProvider;
            _loadProvider = loadProvider;
            _terminalPartProvider = terminalPartProvider;
            _footerProvider = footerProvider;
            _footerValueProvider = footerValueBuilder;
            _floorService = floorService;
            _labelPosBySystem = new Dictionary<string, TrLabelPosition>();
        }

        /// <summary>
        /// Returns a new dictionary with one fresh cell per start terminal part that has an
        /// ElementId, keyed by ElementId.ToString(); a repeated id keeps a single entry because the
        /// indexer overwrites. Each call makes new cell objects, so rows never share cells and
        /// flags set on one row do not leak to another.
        /// </summary>
        private Dictionary<string, SystemDiagramCellModel> CreateEmptyCells(List<TrDefinition> trDefinitions)
        {
            var dict = new Dictionary<string, SystemDiagramCellModel>();
            var startParts = _terminalPartProvider.GetStartTerminalPartsOnly(trDefinitions);

            foreach (var part in startParts)
            {
                if (part.ElementId != null)
                {
                    dict[part.ElementId.ToString()] = new SystemDiagramCellModel();
                }
            }

            return dict;
        }


        /// <summary>
        /// Builds the main grid in stages: merged TR rows and feed-in rows per TR, one load row per
        /// load, empty rows for floors with no row, then a sort by floor elevation, dotted-line
        /// marking and floor label placement.
        /// </summary>
        public ObservableCollection<SystemDiagramRowModel> BuildMainRows()
        {
            // SetFeedinColumn appends to these lists, so they are cleared here to keep columns
            // from a previous build out of this one.
            this.topIndexes = null;
            this.bottomIndexes = null;
            this.topSkipList = null;
            this.bottomFlagList = null;
            var rows = new List<SystemDiagramRowModel>();
            List<TrDefinition> trDefinitions = _trProvider.GetTrDefinitions();
            var startParts = _terminalPartProvider.GetStartTerminalPartsOnly(trDefinitions);
            // Only TRs referenced by at least one start part with a non-empty TR name get a merged
            // TR row below.
            var usedTrNames = new HashSet<string>();

            // TR名サブ行・TR行・負荷行生成
            foreach (var trName in startParts.Select(p => p.TrDefinition?.TrName).Where(name => !string.IsNullOrEmpty(name)).Select(name => name))
            {
                usedTrNames.Add(trName);
            }

            var feedInRowsTop = new Dictionary<string, SystemDiagramRowModel>();
            var feedInRowsBottom = new Dictionary<string, SystemDiagramRowModel>();
            var trMergedRowsTop = new Dictionary<string, SystemDiagramRowModel>();  // 上向きTR行（階ごと）
            var trMergedRowsBottom = new Dictionary<string, SystemDiagramRowModel>(); // 下向きTR行（階ごと）

            var floors = _floorService.GetAllFloors();
            // Floor name to elevation; when several floors share a name, the first one's elevation
            // is kept, and unnamed floors are left out.
            var floorElevationMap = floors
           .Where(f => !string.IsNullOrEmpty(f.FloorName))
           .GroupBy(f => f.FloorName)
           .ToDictionary(g => g.Key, g => g.First().Elevation);

            var loadsBySystemNumber = _loadProvider.GetLoadDefinitions()
            .Where(load => !string.IsNullOrEmpty(load.TerminalPart?.SystemNumber))
            .GroupBy(load => load.TerminalPart.SystemNumber)
            .ToDictionary(g => g.Key, g => g.ToList());


            // For each used TR, finds its systems' elevations, picks the label position, and fills
            // the merged TR row and feed-in rows for its floor.
            foreach (var tr in trDefinitions.Where(t => usedTrNames.Contains(t.TrName)))
            {
                // ① TR に関連するすべての系統番号を集める
                var trSystems = new List<TerminalPartModel>();
                trSystems.AddRange(startParts.Where(p => p.TrDefinition == tr && !string.IsNullOrEmpty(p.SystemNumber)));
                var systemsUsedByTr = trSystems.Select(p => p.SystemNumber).Distinct();

                // Eleを取得
                var systemElevations = new List<double>();

                // A system's elevation is the Z of its part flagged IsStart if that part has a
                // location; otherwise the highest located part of the system; systems with no
                // located part add nothing.
                foreach (var system in systemsUsedByTr)
                {
                    var parts = trSystems.Where(p => p.SystemNumber == system);
                    var part = parts.FirstOrDefault(p => p.IsStart);
                    if (part == null || part.Location == null)
                    {
                        part = parts
                        .Where(p => p.Location != null)
                        .OrderByDescending(p => p.Location.Z)
                        .FirstOrDefault();
                    }
                    if (part != null && part.Location != null)
                    {

                        systemElevations.Add(part.Location.Z);
                    }
                }
                var labelPos = TrLabelPosition.Top;

                // With no system elevations the label stays Top.
                if (systemElevations.Count > 0)
                {
                    double minElev = systemElevations.Min();
                    double maxElev = systemElevations.Max();

                    // Bottom only when the TR is below every system: TR Z 0 with systems at 3 and
                    // 10 gives Bottom, TR Z 5 or 12 gives Top. A TR without a location makes both
                    // lifted comparisons false, so it falls through to Top.
                    if (tr.Location?.Z < minElev)
                        labelPos = TrLabelPosition.Bottom;
                    else if (tr.Location?.Z >= maxElev)
                        labelPos = TrLabelPosition.Top;
                    else
                        labelPos = TrLabelPosition.Top; // 中間は Top 
                }

                // 各系統にラベル位置を記録
                foreach (var sys in systemsUsedByTr)
                {
                    // A system shared by several TRs keeps the position of the last TR processed.
                    _labelPosBySystem[sys] = labelPos;
                }

                // ApplyTrLabel later reads this to decide whether the label is drawn below its
                // cell.
                tr.LabelPosition = labelPos;




                // TRs without a floor name share the "Unknown" row.
                var floorName = tr.FloorName ?? "Unknown";

                // One merged TR row exists per floor name and direction, so TRs on the same floor
                // with the same label position share a row and its TrDefinitions list.
                var targetDict = (labelPos == TrLabelPosition.Bottom) ? trMergedRowsBottom : trMergedRowsTop;

                // A new Bottom row takes the floor's elevation from floorElevationMap, falling
                // back to the TR's own elevation; a Top row always uses the TR elevation.
                if (!targetDict.TryGetValue(floorName, out var trRow))
                {

                    // 深度ルールに基づいて表示する階をfloorElevation配列から探す
                    var elevation = (labelPos == TrLabelPosition.Bottom)
                     ? floorElevationMap.GetValueOrDefault(floorName, tr.Elevation)
                     : tr.Elevation;

                    trRow = new SystemDiagramRowModel
                    {

                        Floor = new FloorModel { FloorName = floorName, Elevation = elevation },
                        IsTrRow = true,
                        IsTrMergedRow = true,
                        Cells = CreateEmptyCells(trDefinitions), // 空にする
                        TrDefinitions = new()
                    };
                    targetDict[floorName] = trRow;
                }
                trRow.TrDefinitions.Add(tr);

                // TR行のセル表示処理


                foreach (var system in startParts.Where(p => p.TrDefinition == tr))
                {
                    // Turns on the TR label, horizontal line and short vertical line in each of
                    // this TR's columns of the merged row.
                    if (system.ElementId != null)
                    {
                        if (trRow.Cells.TryGetValue(system.ElementId.ToString(), out var trCell))
                        {
                            trCell.IsTrLabelVisible = true;
                            trCell.IsHorizontalLineVisible = true;
                            trCell.IsShortVerticalLine = true;
                        }

                    }


                    // Cable parts produce feed-in rows, one per floor name and direction; the
                    // first cable part on a floor sets the row's TrId, TrGroupName, SystemName and
                    // FeedInElevation, and later parts only mark cells in it.
                    if (system.IsCable)
                    {

                        var floorName2 = system.Floor?.FloorName ?? "Unknown";



                        var targetFeedInDict = (labelPos == TrLabelPosition.Bottom) ? feedInRowsBottom : feedInRowsTop;
                        if (!targetFeedInDict.TryGetValue(floorName2, out var feedInRow))
                        {


                            // A feed-in row is only created from a part that has a floor; a part
                            // without one is skipped here.
                            if (system.Floor == null)
                            {
                                continue;
                            }

                            feedInRow = new SystemDiagramRowModel
                            {
                                IsFeedInRow = true,
                                Floor = new FloorModel
                                {
                                    FloorName = system.Floor.FloorName,
                                    Elevation = system.Floor.Elevation
                                },
                                FeedInElevation = system.Location?.Z ?? double.MinValue,
                                Cells = CreateEmptyCells(trDefinitions),
                                TrId = tr.TrId,
                                TrGroupName = tr.TrName,
                                SystemName = system.SystemNumber
                            };

                            targetFeedInDict[floorName2] = feedInRow;
                        }




                        // 取出し口セル追加
                        if (system.ElementId == null)
                        {
                            break;
                        }

                        // Shows the feed-in box in the part's column and records that column for
                        // SetFeedinColumn under the TR's label direction.
                        if (feedInRow.Cells.TryGetValue(system.ElementId.ToString(), out var cell))
                        {
                            cell.IsFeedInBoxVisible = true;

                            if (labelPos == TrLabelPosition.Top)
                            {
                                if (topIndexes == null)
                                {
                                    topIndexes = new List<string>();
                                }
                                topIndexes.Add(system.ElementId.ToString());
                            }
                            else
                            {
                                if (bottomIndexes == null)
                                {
                                    bottomIndexes = new List<string>();
                                }
                                bottomIndexes.Add(system.ElementId.ToString());
                            }

                        }

                        else
                        {
                            if (cell == null)
                            {
                                break;
                            }

                            cell.IsFeedInBoxVisible = false;
                        }
                    }


                }




            }

            // 負荷行生成
            foreach (var load in _loadProvider.GetLoadDefinitions())
            {
                var terminalId = load.TerminalPart?.ElementId;
                var loadCells = CreateEmptyCells(trDefinitions);

                // 出力配電盤用セルの表示制御を初期化
                foreach (var cell2 in loadCells.Values)
                {
                    cell2.IsTrLabelVisible = false;
                    cell2.IsHorizontalLineVisible = false;
                    cell2.IsShortVerticalLine = false;
                }

                var row = new SystemDiagramRowModel
                {


                    Floor = load.Floor,
                    IsTrRow = false,
                    IsFeedInRow = false,
                    Load = load,
                    OriginalLoad = load,

                    Cells = loadCells,
                    MarkColumnElementId = terminalId
                };

                // 出力配電盤用セル制御
                if (terminalId != null && row.Cells.TryGetValue(terminalId.ToString(), out var loadCell))
                {
                    loadCell.IsMarkVisible = true;
                }



                rows.Add(row);
            }

            // Top に表示する分を挿入
            foreach (var kv in feedInRowsTop)
            {
                var floorName = kv.Key;
                var newRow = kv.Value;

                // 最上部の TR 行の位置を探す

                int insertIndex = rows.FindIndex(r => r.Floor?.FloorName == floorName);

                if (insertIndex >= 0)
                {
                    rows.Insert(insertIndex, newRow);
                }
                else
                {
                    // TR行が見つからない場合（念のため）
                    rows.Insert(0, newRow);
                }
            }

            // Bottom に表示する分を挿入（順方向）
            foreach (var kv in feedInRowsBottom)
            {
                var floorName = kv.Key;
                var newRow = kv.Value;

                // 最下部のTR行の位置を探す
                int insertIndex = rows.FindLastIndex(r => r.Floor?.FloorName == floorName);

                // Bottom feed-in rows go right after the last row with the same floor name, or are
                // appended when no such row exists.
                if (insertIndex >= 0 && insertIndex + 1 <= rows.Count)
                {
                    rows.Insert(insertIndex + 1, newRow); // TR行の「直後」に挿入
                }
                else
                {
                    rows.Add(newRow); // 念のためフォールバック
                }
            }

            // Merged TR rows ordered by floor elevation, highest first, then by floor name; Top
            // rows are placed before the load and feed-in rows and Bottom rows after them.
            var trTopUp = new List<SystemDiagramRowModel>(trMergedRowsTop.Values.OrderByDescending(r => r.Floor?.Elevation ?? 0).ThenBy(r => r.Floor?.FloorName));
            var trTopDown = new List<SystemDiagramRowModel>(trMergedRowsBottom.Values.OrderByDescending(r => r.Floor?.Elevation ?? 0).ThenBy(r => r.Floor?.FloorName));

            // (4) 負荷取り出し行・負荷行
            var loadAndFeedInRows = SortLoadAndFeedInRows(rows, this._labelPosBySystem);

            var insertRows = new List<SystemDiagramRowModel>();
            insertRows.AddRange(trTopUp);
            insertRows.AddRange(loadAndFeedInRows);
            insertRows.AddRange(trTopDown);

            // 負荷行がない階の行を追加（設備エリアが無い階）

            var existingFloorNames = new HashSet<string>(insertRows.Where(r => r.Floor != null).Select(r => r.Floor.FloorName));
            // Adds an empty row for every floor that no row uses, so each floor appears in the
            // grid even without loads.
            foreach (var floor in floors)
            {
                if (!existingFloorNames.Contains(floor.FloorName))
                {
                    var emptyRow = new SystemDiagramRowModel
                    {
                        Floor = floor,
                        IsTrRow = false,
                        IsFeedInRow = false,
                        Load = null,
                        Cells = CreateEmptyCells(trDefinitions),

                    };
                    insertRows.Add(emptyRow);
                }
            }

            // 再度ソート（同じ逆順ルール）
            var sorted2 = new List<SystemDiagramRowModel>();
            // OrderByDescending is stable, so within one floor the order built above is kept: Top
            // TR rows, sorted load and feed-in rows, Bottom TR rows, then empty rows. A row
            // without a floor sorts as elevation 0; for example floors at 10, 0 and -3 put a
            // floorless row next to the floor at 0.
            sorted2.AddRange(insertRows.OrderByDescending(r => r.Floor?.Elevation ?? 0).ThenBy(r => r.Floor?.FloorName));

            // 取出し口行重複排除判定
            insertRows = SetFeedinColumn(sorted2);


            rows = insertRows;


            // 最終的に ObservableCollection に変換して返す
            // 8) 上端・下端の特別処理

            var observableRow = new ObservableCollection<SystemDiagramRowModel>(rows);
            // Must run after the final ordering, because labels depend on which rows are adjacent.
            AdjustFloorNameDisplay(observableRow);
            return observableRow;


        }



        /// <summary>
        /// Ranks rows into classes and sorts by class, then by elevation for ordinary loads, then
        /// by load name. Class 0 is a Top feed-in row, 1 a load with a non-negative ElementId, 2 a
        /// load with a negative ElementId, 3 a Bottom feed-in row. For example a Top feed-in row,
        /// loads at connector elevations 12 and 4, and a negative-id load come out as feed-in, 12,
        /// 4, negative-id load.
        /// </summary>
        private List<SystemDiagramRowModel> SortLoadAndFeedInRows(
      List<SystemDiagramRowModel> loadRows,
      Dictionary<string, TrLabelPosition> labelPosBySystem
      )
        {
            var sortedCombined = loadRows
                .Select(r =>
                {
                    // 配電盤ラベルが Top or Bottom か判定
                    var labelPos = TrLabelPosition.Top;
                    // Feed-in rows carry no Load, so sys is null for them.
                    var sys = r.Load?.TerminalPart?.SystemNumber;
                    double elev;
                    int resClass;
                    bool isInitialStar;
                    if (r.IsFeedInRow)
                    {


                        var matchedTrName = r.TrGroupName;
                        // The TR is looked up by name, and the first definition with that name
                        // wins; the provider is queried once per feed-in row.
                        var matchedTr = _trProvider.GetTrDefinitions()
                        .FirstOrDefault(t => t.TrName == matchedTrName);

                        if (matchedTr != null)
                        {
                            double trElevation = matchedTr.Elevation;
                            // A feed-in row counts as Bottom when it sits above its TR, as in
                            // feed-in at 9 with the TR at 3; equal or lower elevations count as
                            // Top.
                            if (r.FeedInElevation > trElevation)
                                labelPos = TrLabelPosition.Bottom;
                            else
                                labelPos = TrLabelPosition.Top;

                        }
                        else
                        {
                            // TR見つからない場合は上寄せ
                            labelPos = TrLabelPosition.Top;
                        }



                    }
                    else if (!string.IsNullOrEmpty(sys) && labelPosBySystem.TryGetValue(sys, out var pos))
                    {


                        labelPos = pos;
                    }

                    else
                    {
                        // ラベル上寄せ
                        labelPos = TrLabelPosition.Top;
                     
                    }

                    if (!r.IsFeedInRow)
                    {
                        // A row without a Load sorts with elevation double.MinValue.
                        elev = r.Load?.ConnectorElevation ?? double.MinValue;
                    }
                    else
                    {
                        elev = r.FeedInElevation;
                    }
                    // A negative ElementId value marks a load that has no real element, such as
                    // one carrying ElementId.InvalidElementId.
                    isInitialStar = r.Load != null && r.Load.ElementId.Value < 0;

                    if (r.IsFeedInRow && labelPos == TrLabelPosition.Top)
                        resClass = 0;
                    else if (!r.IsFeedInRow && !isInitialStar)
                        resClass = 1;
                    else if(!r.IsFeedInRow& isInitialStar)
                        resClass = 2;
                    else if(r.IsFeedInRow && labelPos == TrLabelPosition.Bottom)
                        resClass = 3;
                    else
                        resClass = 4;
                    return (row: r, elev, resClass, isInitialStar);
                })
                .OrderBy(p => p.resClass)                            // 先行種別優先
                .ThenByDescending(p => p.resClass == 1 ? p.elev : 0) // 通常の負荷行は標高の高い順
                .ThenBy(p => p.row.Load?.LoadName ?? "~")           // 名前で淀みなく並ぶように
                .Select(p => p.row)
                .ToList();


            return sortedCombined;



        }

        /// <summary>
        /// Walks rows from top to bottom. In a top column, rows before the first row showing a
        /// feed-in box get horizontal and vertical dotted lines; from that row on, none do. In a
        /// bottom column it is the reverse: only rows after the first feed-in box get them. For
        /// example, with a feed-in box on the third row, a top column dots rows one and two, a
        /// bottom column dots rows four onward.
        /// </summary>
        private List<SystemDiagramRowModel> SetFeedinColumn(List<SystemDiagramRowModel> rowModels)
        {
            // skip
            foreach (var item in rowModels)
            {
                // Created lazily and kept until the next BuildMainRows call resets it.
                if (this.topSkipList == null)
                {
                    this.topSkipList = new List<string>();
                }
                if (this.topIndexes != null)
                {

                    foreach (var index in this.topIndexes)
                    {
                        if (item.Cells.TryGetValue(index, out var cell))
                        {
                            if (cell.IsFeedInBoxVisible)
                            {
                                this.topSkipList.Add(index);
                            }
                            else if (!this.topSkipList.Contains(index))
                            {
                                cell.IsHorizontalDotLineVisible = true;
                                cell.IsVerticalDotLineVisible = true;
                            }
                        }
                    }
                }


                if (this.bottomIndexes != null)
                {
                    if (this.bottomFlagList == null)
                    {
                        this.bottomFlagList = new List<string>();
                    }
                    foreach (var index in this.bottomIndexes)
                    {
                        // Uses the indexer, so every row must hold a cell for each recorded bottom
                        // key or a KeyNotFoundException is thrown.
                        var cell = item.Cells[index];
                        if (cell.IsFeedInBoxVisible)
                        {
                            this.bottomFlagList.Add(index);
                        }
                        else if (this.bottomFlagList.Contains(index))
                        {
                            cell.IsHorizontalDotLineVisible = true;
                            cell.IsVerticalDotLineVisible = true;
                        }
                    }
                }


            }
            return rowModels;
        }

        /// <summary>
        /// 階名表示をボトムアライメントで下詰め表示する
        /// 次の行が異なる階名だったら、下線を表示する。
        /// かつ表示階名を変える
        /// </summary>
        /// <param name="rows"></param>
        public void AdjustFloorNameDisplay(ObservableCollection<SystemDiagramRowModel> rows)
        {
            // Only the last row of each run of equal floor names gets the label and underline; for
            // names A, A, B the second row shows A and the third shows B. Rows with no floor are
            // skipped, and rows inside a run keep whatever DisplayFloorName they already had.
            for (int i = 0; i < rows.Count - 1; i++)
            {
                var currentFloorName = rows[i].Floor?.FloorName;
                var nextFloorName = rows[i + 1].Floor?.FloorName;

                if (currentFloorName != null && currentFloorName != nextFloorName)
                {
                    rows[i].DisplayFloorName = currentFloorName;
                    rows[i].IsUnderLineVisible = true;
                }

            }

            // 最下行は、ボトムアライメント
            if (rows.Count > 0)
            {
                // The last row always closes its run, so it is labelled and underlined whenever it
                // has a floor.
                if (rows[rows.Count - 1].Floor != null)
                {
                    rows[rows.Count - 1].DisplayFloorName = rows[rows.Count - 1].Floor.FloorName;
                    rows[rows.Count - 1].IsUnderLineVisible = true;
                }

            }

        }


        /// <summary>
        /// Creates one footer row per name from the footer definition provider, in that order; the
        /// columns are the distinct ElementIds of the start terminal parts, matching the cell keys
        /// of the main rows.
        /// </summary>
        public ObservableCollection<SystemDiagramRowModel> BuildFooterRows(List<LoadModel> loadModels, List<SystemDiagramRowModel> mainRows)
        {
            var footerRowDefs = _footerProvider.GetFooterRowNames();

            var systems = new List<ElementId>();
            systems.AddRange(_terminalPartProvider.GetStartTerminalPartsOnly(_trProvider.GetTrDefinitions())
            .Select(p => p.ElementId)
            .Distinct());

            var trGroups = BuildTrGroups();

            // 負荷容量計算キャッシュ作成
            var systemLoadCache = systems
            .Where(s => s != null)
            .ToDictionary(
                s => s,  // キーは ElementId
                s =>
                {
                    var cap = _footerValueProvider.GetSystemLoadCapacity(s, loadModels, mainRows).RawValue;
                    return cap is double d ? d : 0.0;
                });


            var footerRows = new ObservableCollection<SystemDiagramRowModel>();

            foreach (var footerRow in footerRowDefs)
            {
                var footer = new FooterModel { RowName = footerRow };

                // The TR load capacity row shows the same total in every column of a TR group.
                if (footerRow == FooterRowName.TrLoadCapacity)
                {
                    BuildTrLoadCapacityFooter(footer, systemLoadCache, trGroups, systems);
                }
                else
                {
                    foreach (var systemId in systems)
                    {
                        if (systemId != null)
                        {
                            // Row names not listed here get a cell holding null.
                            footer.FooterCells[systemId.ToString()] = footerRow switch
                            {
                                FooterRowName.BusductSpec => _footerValueProvider.GetBusductSpec(systemId),
                                FooterRowName.BusductSize => _footerValueProvider.GetBusductSize(systemId),
                                FooterRowName.Material => _footerValueProvider.GetMaterial(systemId),
                                FooterRowName.MaxVoltageDrop => _footerValueProvider.GetMaxVoltageDropRate(systemId),
                                FooterRowName.MaxVoltageDropLength => _footerValueProvider.GetMaxVoltageDropLength(systemId),
                                FooterRowName.SystemLoadCapacity =>
                                new FooterCellModel(systemLoadCache.TryGetValue(systemId, out var v) ? v : 0),
                                _ => new FooterCellModel(null)
                            };
                        }

                    }

                }

                footerRows.Add(new SystemDiagramRowModel
                {
                    IsFooterRow = true,
                    Footer = footer
                });
            }




            return footerRows;

        }

        /// <summary>
        /// Each system in a group gets the group's summed capacity: systems at 10 and 5 in one
        /// group both show 15. Systems in no group get no cell, and a system in several groups
        /// keeps the last group's total.
        /// </summary>
        private static void BuildTrLoadCapacityFooter(FooterModel footer, Dictionary<ElementId, double> systemLoadCache, List<ParentColumnGroup> trGroups, List<ElementId> systems)
        {
            foreach (var group in trGroups)
            {
                // 系統ID → TR容量 をまとめて取得
                var groupSystems = new List<ElementId>();
                groupSystems.AddRange(systems.Where(s => s != null && group.Children.Contains(s)));
                var trTotalCapacity = groupSystems.Sum(s => systemLoadCache.TryGetValue(s, out var cap) ? cap : 0.0);

                // 系統ごとに直接代入
                foreach (var systemId in groupSystems)
                {
                    footer.FooterCells[systemId.ToString()] = new FooterCellModel(trTotalCapacity);
                }

            }
        }

        /// <summary>
        /// TR（端子部分名称）単位でグループ化した縦列構造を作成する。
        /// </summary>
        /// <returns>TR単位にグループ化された列データのリスト</returns>
        public List<ParentColumnGroup> BuildTrGroups()
        {
            // Uses the same start terminal parts that define the grid columns.
            var trDefinitions = _trProvider.GetTrDefinitions();
            var terminalParts = _terminalPartProvider.GetStartTerminalPartsOnly(trDefinitions);
            return _trProvider.BuildTrGroups(terminalParts);
        }

        /// <summary>
        /// EPS（TR配下の計算システム）単位でグループ化した縦列構造を作成する。
        /// </summary>
        /// <returns>EPS単位にグループ化された列データのリスト</returns>
        public List<ParentColumnGroup> BuildEpsGroups(List<LoadModel> loadModels)
        {
            return _epsProvider.GetEpsGroups(loadModels);
        }

        /// <summary>
        /// Expects mainRows built by BuildMainRows and the keys from FindBottomMostTrGroupKeys. For
        /// each TR group it finds the first merged TR row containing that TR, then sets the label,
        /// short lines and vertical lines for the group's columns.
        /// </summary>
        public void ApplyTrMarkers(
     ObservableCollection<SystemDiagramRowModel> mainRows,
     List<ParentColumnGroup> parentGroups,
     VoltageDropCalculationViewModel.DisplayMode mode,
     HashSet<(string trName, string trId)> bottomMostTrGroupKeys)
        {
            // Groups with the same header and id are merged, and their child system ids are
            // concatenated.
            var trGroupDict = BuildTrGroups()
            .GroupBy(g => (g.GroupHeader, g.GroupId))
            .ToDictionary(g => g.Key, g => g.SelectMany(x => x.Children).ToList());

            var epsGroups = BuildEpsGroups(_loadProvider.GetLoadDefinitions());

            // Makes sure each (name, id) key receives at most one label during this call.
            var trLabelAssigned = new HashSet<(string trName, string trId)>();
            var trs = _trProvider.GetTrDefinitions();

            foreach (var kvp in trGroupDict)
            {
                string trName = kvp.Key.GroupHeader;
                string trId = kvp.Key.GroupId;

                // trName/trId から TR定義を取得
                if (trId == null || trId == null)
                {
                    continue;
                }
                var key = (trName, trId);
                // The TR definition is matched by id alone, while the row search below needs both
                // id and name.
                var match = trs.FirstOrDefault(d => d.TrId == trId);
                if (match == null) continue;

                var trRow = mainRows.Where(r => r.IsTrRow && r.IsTrMergedRow).FirstOrDefault(r =>
                r.TrDefinitions.Any(d => d.TrId == trId && d.TrName == trName)
                           );
                if (trRow == null) continue;
                ApplyTrLabel(trRow, kvp.Value, epsGroups, key, trLabelAssigned, mode);

                bool isBottomMost = bottomMostTrGroupKeys.Contains(key);

                var startParts = _terminalPartProvider.GetStartTerminalPartsOnly(trs);
                var endParts = _terminalPartProvider.GetEndTerminalPartsOnly(trs);

                // 終端系統ごとの端子部分名称階Z座標（系統終点標高）
                var endTerminalElevations = endParts.Where(p => !string.IsNullOrEmpty(p.SystemNumber) && p.Floor != null)
                .GroupBy(p => p.SystemNumber)
                .Where(g => !string.IsNullOrEmpty(g.Key))
                .ToDictionary(g => g.Key, g => isBottomMost ? g.Max(p => p.Floor.Elevation) : g.Min(p => p.Floor.Elevation));

                ApplyShortLine(trRow, kvp.Value);

                ApplyVerticalLines(mainRows, trRow, kvp.Value, startParts, isBottomMost, endTerminalElevations);
            }
        }

        /// <summary>
        /// TR 行が最下である群 (trName, trId) を検出する.
        /// </summary>
        public HashSet<(string trName, string trId)> FindBottomMostTrGroupKeys()
        {
            // A TR group counts as bottom-most when its TR elevation is at or below every
            // connector elevation of the loads on its systems. Without loads, the TR must be
            // strictly below the lowest system start Z, and groups with neither loads nor systems
            // are left out. TR at 0 with loads at 3 and 6, or TR at 3 with a load at 3, is
            // bottom-most.
            var result = new HashSet<(string, string)>();

            var trs = _trProvider.GetTrDefinitions();
            var startParts = _terminalPartProvider.GetStartTerminalPartsOnly(trs);

            // TR群ごとの系統ID
            var trGroupDict = _trProvider.BuildTrGroups(startParts)
            .GroupBy(group => (group.GroupHeader, group.GroupId))
            .ToDictionary(group => group.Key, group => group.SelectMany(x => x.Children).ToList());

            // 系統ID → 系統番号
            var systemNumberBySystemId = startParts
            .Where(start => start.ElementId != null)
            .ToDictionary(start => start.ElementId.ToString(), start => start.SystemNumber);

            // 系統番号 → 系統Z標高
            var startElevationBySystem = startParts
            .Where(start => !string.IsNullOrEmpty(start.SystemNumber))
            .ToDictionary(start => start.SystemNumber, start => start.Location?.Z ?? double.MinValue);

            // 系統番号 → 負荷モデル群
            var loadsBySystemNumber = _loadProvider.GetLoadDefinitions()
            .Where(l => l != null && l.TerminalPart?.SystemNumber != null && l.ElementId.Value > 0)
            .ToLookup(l => l.TerminalPart.SystemNumber);

            foreach (var group in trGroupDict)
            {
                string trName = group.Key.GroupHeader;
                string trId = group.Key.GroupId;

                if (string.IsNullOrEmpty(trId))
                {
                    continue;
                }

                var trDef = trs.FirstOrDefault(d => d.TrId == trId && d.TrName == trName);

                if (trDef == null)
                {
                    continue;
                }

                double trElevation = trDef.Elevation;

                var connectedSystems = new HashSet<string>();
                foreach (var terminalId in group.Value)
                {
                    if (terminalId != null && systemNumberBySystemId.TryGetValue(terminalId.ToString(), out var sys)
                    && !string.IsNullOrEmpty(sys))
                    {
                        connectedSystems.Add(sys);
                    }
                }

                var loadElevations = new List<double>();
                foreach (var sys in connectedSystems)
                {
                    // A lookup returns an empty sequence for a system with no loads, so no key
                    // check is needed.
                    foreach (var load in loadsBySystemNumber[sys])
                    {
                        loadElevations.Add(load.ConnectorElevation);
                    }
                }

                bool isBottomMost;
                if (loadElevations.Any())
                {
                    isBottomMost = trElevation <= loadElevations.Min();
                }
                else if (connectedSystems.Any())
                {
                    // Every connected system number came from a start part with that number, so
                    // the indexer finds it; a start part without a location counts as
                    // double.MinValue, which no TR elevation is below.
                    double minStart = connectedSystems.Min(sys => startElevationBySystem[sys]);
                    isBottomMost = trElevation < minStart;
                }
                else
                {
                    continue;
                }

                if (isBottomMost)
                {
                    result.Add((trName, trId));
                }
            }

            return result;
        }

        /// <summary>
        /// Places the TR label in one column of the merged TR row. In EPS mode it uses the first
        /// group system that has a cell in the row and belongs to any EPS group; otherwise it uses
        /// the group's first system. The key is marked as assigned only when a cell was found.
        /// </summary>
        private void ApplyTrLabel(
     SystemDiagramRowModel trRow,
     List<ElementId> systems,
     List<ParentColumnGroup> epsGroups,
     (string trName, string trId) trKey,
     HashSet<(string trName, string trId)> trLabelAssigned,
     VoltageDropCalculationViewModel.DisplayMode mode)
        {
            if (trLabelAssigned.Contains(trKey)) return;

            ElementId targetSystemId = null;

            if (mode == VoltageDropCalculationViewModel.DisplayMode.EPS)
            {
                var epsSystemIds = new HashSet<ElementId>();
                foreach (var a in epsGroups.SelectMany(g => g.Children))
                {
                    epsSystemIds.Add(a);
                }
                //  EPSに関連する系統のうち、trRowに含まれているものを選ぶ
                targetSystemId = systems.FirstOrDefault(eid =>
                trRow.Cells.ContainsKey(eid.ToString()) && epsSystemIds.Contains(eid));
            }
            else
            {
                // 一般階名では含まれている系統の先頭を使う
                targetSystemId = systems.FirstOrDefault();
            }

            if (targetSystemId != null && trRow.Cells.TryGetValue(targetSystemId.ToString(), out var cell))
            {
                cell.IsTrLabelVisible = true;
                cell.IsShortVerticalLine = true;
                cell.IsTrLabelRow = true;

                // Looked up by TR id only; LabelPosition was set by BuildMainRows, so that method
                // must have run for this flag to reflect the current layout.
                var trDef = _trProvider.GetTrDefinitions().FirstOrDefault(x => x.TrId == trKey.trId);
                if (trDef != null && trDef.LabelPosition == TrLabelPosition.Bottom)
                {
                    cell.IsTrLabelBelow = true;
                }

                trLabelAssigned.Add(trKey);
            }
        }

        /// <summary>
        /// Gives every column of the group a short vertical line in the TR row, not only the
        /// labelled one.
        /// </summary>
        private void ApplyShortLine(SystemDiagramRowModel trRow, List<ElementId> systems)
        {
            foreach (var systemId in systems)
            {
                if (trRow.Cells.TryGetValue(systemId.ToString(), out var cell))
                {
                    cell.IsShortVerticalLine = true;
                }
            }
        }

        /// <summary>
        /// Main rows run from highest to lowest floor, so a bottom-most TR draws lines in rows
        /// above its row and any other TR in rows below it; the TR row itself is excluded. A cell's
        /// vertical line is on only when the row's floor elevation lies between the TR row's floor
        /// elevation and the system's end elevation, inclusive. With the TR row at 0 and the end at
        /// 9, rows at 3 and 9 are on and a row at 12 is off.
        /// </summary>
        private void ApplyVerticalLines(
        ObservableCollection<SystemDiagramRowModel> mainRows,
        SystemDiagramRowModel trRow,
        List<ElementId> systems,
        List<TerminalPartModel> startParts,
        bool isBottomMost,
        Dictionary<string, double> endTerminalElevations)
        {
            var targetRows = isBottomMost
            ? mainRows.Take(mainRows.IndexOf(trRow) + 1)
            : mainRows.Skip(mainRows.IndexOf(trRow));

            // A TR row without a floor gives NaN, which makes every range test false and turns the
            // lines off.
            double trRowElevation = trRow.Floor?.Elevation ?? double.NaN;


            foreach (var row in targetRows.Where(r => !r.IsFooterRow && r != trRow))
            {

                foreach (var sysId in systems)
                {
                    if (!row.Cells.TryGetValue(sysId.ToString(), out var cell) || cell == null) continue;

                    var startPart = startParts.FirstOrDefault(p => p.ElementId == sysId);
                    if (startPart?.SystemNumber == null) continue;

                    if (!endTerminalElevations.TryGetValue(startPart.SystemNumber, out var endElevation)) continue;

                    if (row.Floor?.Elevation is not double rowElevation) continue;

                    bool isInRange = isBottomMost
                      ? rowElevation >= trRowElevation && rowElevation <= endElevation
                     : rowElevation <= trRowElevation && rowElevation >= endElevation;

                    // The flag is overwritten in both directions, so out-of-range cells in the
                    // target rows are cleared as well as in-range ones set.
                    cell.IsVerticalLineVisible = isInRange;

                }
            }
        }
    }
}
