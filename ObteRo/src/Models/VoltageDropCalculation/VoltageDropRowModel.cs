/*
 * Models one row of a voltage drop table for UI binding and writes user edits back to the attached
 * Tr, TerminalPart and Load objects, from which most getters read their values live. A row counts
 * as a cable feed-in-box row only when its TerminalPart is a cable and IsFeedInBox is set. On such
 * a row, length, demand factor and cable data come from TerminalPart, while PB capacity and load
 * current read NaN. The static methods work on a whole list, and each step reads what the step
 * before it wrote: CalculateMarkedLengthTotal fills Length, CalculateLoadCurrentTotal fills
 * LoadCurrentTotal, and CalculateBusLoadCurrent turns that into BusLoadCurrent.
 * CalculateAllVoltageDropValues then uses Length and BusLoadCurrent to compute drops, running
 * totals and rates. NaN marks a value that is missing or outside the current calculation.
 */
using Autodesk.Revit.DB; // ✅ 為了 ElementId，需要加這個
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using static ObteRo.Models.VoltageDropCalculation.CableModels;

namespace ObteRo.Models.VoltageDropCalculation
{
    //使用者設定與狀態的data model

    public class VoltageDropRowModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Setting SelectedCableEntry through its property copies the entry's size, count, R, X and
        /// label into the cable properties below.
        /// </summary>
        private CableModels.SizeToLabelMapEntry? _selectedCableEntry;    // 取得與設定選擇的導線型號與數量（在Revit中設定電纜大小及支數）
        /// <summary>
        /// Length stays NaN until CalculateMarkedLengthTotal gives the row a segment length.
        /// </summary>
        private double _length = double.NaN; // 長度
        private double _allowableVoltageDropRate;
        private double _pbCapacityAf = double.NaN;
        private double _loadCurrent = double.NaN;
        private double _loadCurrentTotal = double.NaN;
        private double _busLoadCurrent = double.NaN;
        private string _busductSpec = string.Empty;
        private string _cableSpec = string.Empty;
        private string _cableSizeLabel = string.Empty;
        /// <summary>
        /// These cable, R and X fields are only compared and stored by SetProperty, while the
        /// matching getters read TerminalPart. A write equal to the last value stored here is
        /// therefore dropped, even when TerminalPart holds a different value.
        /// </summary>
        private double _cableSize = double.NaN;
        private double _cableCount = double.NaN;
        private double _cableR = double.NaN;
        private double _cableX = double.NaN;
        private double _r = double.NaN;
        private double _x = double.NaN;
        private double _voltageDrop = double.NaN;
        private double _voltageDropTotal = double.NaN;
        private double _voltageDropRate = double.NaN;
        private string _loadName = string.Empty;
        private bool _canEditColumn; // 是否可編輯欄位，根據馬克圖顯示狀態判斷
        private bool _isFeedInBox;      // 是否位於入母線盒列

        /// <summary>
        /// Demand factors and rates are kept in percent, so a DemandFactor of 80 becomes a
        /// multiplier of 0.8.
        /// </summary>
        private const double PercentDivisor = 100.0;

        /// <summary>
        /// Tr supplies the voltage for the rate calculation. When it is null, Voltage reads NaN and
        /// CalculateVoltageDropRate returns NaN.
        /// </summary>
        public TrDefinition? Tr { get; set; }
        public TerminalPartModel? TerminalPart { get; set; }
        public LoadModel? Load { get; set; }

        public string LoadName
        {
            get => _loadName;
            set => SetProperty(ref _loadName, value);
        }

        public double Voltage
        {
            get => Tr == null ? double.NaN : Tr.Voltage;
            set
            {
                // This setter never writes zero, NaN or a negative value into Tr.Voltage, which
                // CalculateVoltageDropRate divides by. Such input, or a missing Tr, leaves the old
                // value in place.
                if (Tr == null)
                    return;
                // 保留現有值若輸入無效
                if (double.IsNaN(value) || value <= 0)
                    return;
                Tr.Voltage = value;
                // The value lives on Tr rather than in a field, so SetProperty cannot be used.
                // Both Voltage and the dependent IsVoltageInvalid are announced by hand.
                OnPropertyChanged(nameof(Voltage));
                OnPropertyChanged(nameof(IsVoltageInvalid));
            }
        }

        /// <summary>
        /// With no TerminalPart the phase is Unknown, which makes CalculateVoltageDrop yield NaN.
        /// </summary>
        public TerminalPartModel.PhaseType Phase => TerminalPart?.Phase ?? TerminalPartModel.PhaseType.Unknown;

        public double Length
        {
            get => _length;
            set => SetProperty(ref _length, value);
        }

        /// <summary>
        /// LengthTotal is the route length from the source. It is used to order rows for lengths,
        /// load current sums and drop totals, and a NaN here leaves the row out of all three.
        /// </summary>
        public double LengthTotal
        {
            get
            {
                // 入母線盒列優先取配管全長
                if (IsCableFeedInBoxRow())
                    return TerminalPart?.RouteLength ?? double.NaN;
                return Load == null ? double.NaN : Load.RouteLength;
            }
        }

        // ===============================
        // 電纜相關屬性
        // ===============================

        /// <summary>
        /// 取得或設定選擇的電纜規格項目（SizeToLabelMapEntry）
        /// 設定時會將屬性對應帶入（Size、Count、Resistance、Reactance、Label）
        /// </summary>
        public CableModels.SizeToLabelMapEntry? SelectedCableEntry
        {
            get => _selectedCableEntry;
            set
            {
                // Selecting the same entry again makes SetProperty return false, so nothing is
                // re-applied. Setting null clears the selection but keeps the cable values already
                // copied.
                if (SetProperty(ref _selectedCableEntry, value) && value != null)
                {
                    // 將選擇的規格屬性帶入
                    CableSize = value.Size;
                    CableCount = value.Count;
                    CableR = value.Resistance;
                    CableX = value.Reactance;
                    CableSizeLabel = value.Label;

                    // 通知UI更新綁定顯示
                    OnPropertyChanged(nameof(CableSizeLabel));
                }
            }
        }

        public string CableSizeLabel
        {
            // Returns the label only when TerminalPart is a cable and the label is non-empty;
            // otherwise it returns an empty string.
            get => TryGetCableValue(() => TerminalPart?.CableSizeLabel, string.Empty);
            set
            {
                if (SetProperty(ref _cableSizeLabel, value))
                {
                    if (TerminalPart != null) TerminalPart.CableSizeLabel = value;
                    OnPropertyChanged(nameof(CableSizeLabel));
                }
            }
        }
        public double CableSize
        {
            // Reads NaN unless TerminalPart is a cable with a numeric size. TryGetCableValue
            // treats NaN as missing.
            get => TryGetCableValue(() => TerminalPart?.CableSize, double.NaN);
            set
            {
                if (SetProperty(ref _cableSize, value))
                {
                    if (TerminalPart != null) TerminalPart.CableSize = value;
                    OnPropertyChanged(nameof(CableSize));
                }
            }
        }
        public double CableCount
        {
            get => TryGetCableValue(() => TerminalPart?.CableCount, double.NaN);
            set
            {
                if (SetProperty(ref _cableCount, value))
                {
                    if (TerminalPart != null) TerminalPart.CableCount = value;
                    OnPropertyChanged(nameof(CableCount));
                }
            }
        }
        public double CableR
        {
            // Unlike CableSize and CableCount, CableR and CableX do not check IsCable. They read
            // TerminalPart directly whenever it exists.
            get => TerminalPart == null ? double.NaN : TerminalPart.CableR;
            set
            {
                if (SetProperty(ref _cableR, value))
                {
                    if (TerminalPart != null) TerminalPart.CableR = value;
                    OnPropertyChanged(nameof(CableR));
                }
            }
        }
        public double CableX
        {
            get => TerminalPart == null ? double.NaN : TerminalPart.CableX;
            set
            {
                if (SetProperty(ref _cableX, value))
                {
                    if (TerminalPart != null) TerminalPart.CableX = value;
                    OnPropertyChanged(nameof(CableX)); // 通知變更
                }
            }
        }
        public string CableSpec
        {
            get => TerminalPart == null ? "" : TerminalPart.CableSpec;
            set
            {
                if (SetProperty(ref _cableSpec, value))
                {
                    if (TerminalPart != null) TerminalPart.CableSpec = value;
                    OnPropertyChanged(nameof(CableSpec)); // 通知變更
                }
            }
        }

        public double PbCapacityAf
        {
            get
            {
                // 入母線盒列時 PBと併設互斥（無效）
                if (IsCableFeedInBoxRow()) return double.NaN;
                // A feed-in row reads NaN here, which keeps IsLoadCurrentOverLimit and
                // IsPbCapacityAfInvalid from judging it.
                return Load?.PbCapacityAf ?? double.NaN;
            }
            set
            {
                // 入母線盒列不可設定 PB 容量
                if (IsCableFeedInBoxRow()) return;
                // Load is updated first, then the local field is stored. The two dependent flags
                // are announced even when SetProperty finds no change.
                Load?.SetPbCapacityAf(value);
                SetProperty(ref _pbCapacityAf, value);
                OnPropertyChanged(nameof(IsLoadCurrentOverLimit));
                OnPropertyChanged(nameof(IsPbCapacityAfInvalid));
            }
        }

        public double LoadCurrent
        {
            get
            {
                // 入母線盒列以配管取代負荷，負載電流請改從 LoadCurrentTotal 判斷
                if (IsCableFeedInBoxRow()) return double.NaN;
                return Load?.LoadCurrent ?? double.NaN;
            }
            set => SetProperty(ref _loadCurrent, value);
        }
        /// <summary>
        /// LoadCurrentTotal is filled only by CalculateLoadCurrentTotal. It is NaN on rows that
        /// have no visible mark or feed-in cell in the selected column.
        /// </summary>
        public double LoadCurrentTotal { get => _loadCurrentTotal; set => SetProperty(ref _loadCurrentTotal, value); }

        /// <summary>
        /// 需要要因子，入母線盒列則使用配管屬性
        /// </summary>
        public double DemandFactor
        {
            get
            {
                // A feed-in cable row takes its factor from TerminalPart, and every other row
                // takes it from Load.
                if (IsCableFeedInBoxRow())
                    return TerminalPart == null ? double.NaN : TerminalPart.DemandFactor;
                return Load == null ? double.NaN : Load.DemandFactor;
            }
            set
            {
                // 保存原始值（只有第一次設定時保存）
                OriginalDemandFactorValue ??= DemandFactor;

                // Before this point, the first edit records the value read before the change. For
                // example, if the current factor is 100 and the user sets 80, the original stays
                // 100 through later edits until ResetOriginalDemandFactor. Load is always written
                // when present, and a feed-in row writes TerminalPart as well.
                if (Load != null)
                {
                    Load.SetDemandFactor(value);
                    OnPropertyChanged(nameof(DemandFactor));
                }

                if (IsCableFeedInBoxRow() && TerminalPart != null)
                {
                    TerminalPart.SetDemandFactor(value);
                    OnPropertyChanged(nameof(DemandFactor));
                }
            }
        }

        /// <summary>
        /// BusLoadCurrent is written by CalculateBusLoadCurrent and compared with BusductSize in
        /// IsBusLoadOverLimit.
        /// </summary>
        public double BusLoadCurrent { get => _busLoadCurrent; set => SetProperty(ref _busLoadCurrent, value); }

        /// <summary>
        /// 功率因子，取自配管（TerminalPart）
        /// </summary>
        public double PowerFactor
        {
            get => TerminalPart == null ? double.NaN : TerminalPart.PowerFactor;
            set
            {
                // 保存原始值（只有第一次設定時保存）
                OriginalPowerFactorValue ??= PowerFactor;

                // Before this point, the first edit records the power factor read before the
                // change. It is kept until ResetOriginalPowerFactor clears it.
                if (TerminalPart != null)
                {
                    TerminalPart.SetPowerFactor(value);
                    OnPropertyChanged(nameof(PowerFactor));
                }
            }
        }
        // 用來保存原本的功率因子值
        public double? OriginalPowerFactorValue { get; private set; }
        // 用來保存原本的需要力子值
        public double? OriginalDemandFactorValue { get; private set; }

        public string BusductSpec
        {
            get => TerminalPart == null ? "" : TerminalPart.BusSpec;
            set
            {
                if (SetProperty(ref _busductSpec, value))
                {
                    if (TerminalPart != null) TerminalPart.BusSpec = value;
                    OnPropertyChanged(nameof(BusductSpec));
                }
            }
        }

        /// <summary>
        /// 母線尺寸（容許電流），可編輯
        /// </summary>
        public string BusductSize
        {
            // BusductSize is kept as text and parsed as a number by IsBusLoadOverLimit.
            get => TerminalPart == null ? string.Empty : TerminalPart.BusSize;
            set
            {
                if (TerminalPart == null) return;
                if (TerminalPart.BusSize != value)
                {
                    TerminalPart.BusSize = value;
                    OnPropertyChanged(nameof(BusductSize));
                }
            }
        }

        public double ResistanceValue
        {
            get => TerminalPart == null ? double.NaN : TerminalPart.R;
            set
            {
                // Without a TerminalPart the local field still changes and raises a notice, but
                // the getter keeps reading NaN.
                if (SetProperty(ref _r, value) && TerminalPart != null)
                {
                    TerminalPart.R = value;
                    OnPropertyChanged(nameof(ResistanceValue));
                }
            }
        }
        public double ReactanceValue
        {
            get => TerminalPart == null ? double.NaN : TerminalPart.X;
            set
            {
                if (SetProperty(ref _x, value) && TerminalPart != null)
                {
                    TerminalPart.X = value;
                    OnPropertyChanged(nameof(ReactanceValue));
                }
            }
        }

        /// <summary>
        /// 區間電壓降 (V)，系統總表格「電壓下降」欄位
        /// </summary>
        public double VoltageDrop
        {
            get => _voltageDrop;
            set
            {
                if (SetProperty(ref _voltageDrop, value))
                    OnPropertyChanged(nameof(IsVoltageDropRateOverAllowable));
            }
        }

        /// <summary>
        /// 累積電壓降(V)
        /// </summary>
        public double VoltageDropTotal
        {
            get => _voltageDropTotal;
            set
            {
                if (SetProperty(ref _voltageDropTotal, value))
                    OnPropertyChanged(nameof(IsVoltageDropRateOverAllowable));
            }
        }

        /// <summary>
        /// 累積電壓降率
        /// </summary>
        public double VoltageDropRate
        {
            get => _voltageDropRate;
            set
            {
                if (SetProperty(ref _voltageDropRate, value))
                    OnPropertyChanged(nameof(IsVoltageDropRateOverAllowable));
            }
        }

        //允許電壓降率
        public double AllowableVoltageDropRate
        {
            get => _allowableVoltageDropRate;
            set
            {
                if (SetProperty(ref _allowableVoltageDropRate, value))
                    OnPropertyChanged(nameof(IsVoltageDropRateOverAllowable));
            }
        }

        /// <summary>
        /// The factor the getter returns is checked against each attached model's rule. A feed-in
        /// row that also has a Load must therefore pass both rules.
        /// </summary>
        public bool HasInvalidDemandFactor
        {
            get
            {
                // This is true when the current demand factor fails either model's check.
                return (Load != null && !LoadModel.IsValidDemandFactor(DemandFactor)) ||
                       (TerminalPart != null && !TerminalPartModel.IsValidDemandFactor(DemandFactor));
            }
        }

        public bool HasInvalidPowerFactor
        {
            get
            {
                return TerminalPart != null && !TerminalPartModel.IsValidPowerFactor(PowerFactor);
            }
        }

        public bool CanEditColumn
        {
            get => _canEditColumn;
            set => SetProperty(ref _canEditColumn, value);
        }

        public bool IsFeedInBox
        {
            get => _isFeedInBox;
            set => SetProperty(ref _isFeedInBox, value);
        }

        /// <summary>
        /// This is true only for a TerminalPart whose phase is Three. A missing TerminalPart reads
        /// Unknown, so it gives false.
        /// </summary>
        public bool CanSelectThreePhaseList => Enum.IsDefined(typeof(TerminalPartModel.PhaseType), Phase) &&
                                      Phase == TerminalPartModel.PhaseType.Three;

        /// <summary>
        /// 檢查電壓設定值是否有效
        /// </summary>
        public bool IsVoltageInvalid => Tr != null && double.IsNaN(Tr.Voltage);

        /// <summary>
        /// 檢查 Pb 容量是否有效（入母線盒列不可設定 Pb 容量）
        /// </summary>
        public bool IsPbCapacityAfInvalid => Load != null && !IsCableFeedInBoxRow() && double.IsNaN(PbCapacityAf);

        /// <summary>
        /// Any comparison with NaN is false, so a row without a rate is never flagged. For example,
        /// a rate of 3.2 against an allowance of 3 is flagged.
        /// </summary>
        public bool IsVoltageDropRateOverAllowable =>
            VoltageDropRate > AllowableVoltageDropRate;


        public bool IsBusLoadOverLimit
        {
            get
            {
                // An empty or non-numeric size means no limit and gives false. The text is parsed
                // with the current culture, and reaching the limit counts as over: a size of "400"
                // with a bus load of 400 gives true.
                if (string.IsNullOrEmpty(BusductSize))
                    return false;

                if (!double.TryParse(BusductSize, out double limit))
                    return false;

                return BusLoadCurrent >= limit;
            }
        }


        public bool IsLoadCurrentOverLimit
        {
            get
            {
                // 入配管列不做比較（此列代表配管容量）
                if (IsCableFeedInBoxRow()) return false;
                // Both values must be numbers, and only a strictly greater load current counts as
                // over the limit.
                return !double.IsNaN(LoadCurrent) && !double.IsNaN(PbCapacityAf) && LoadCurrent > PbCapacityAf;
            }
        }

        //===============================================================
        // 以下為計算區
        //===============================================================

        /// <summary>
        /// 用來計算主開關至各負荷累積長度
        /// </summary>
        // ✅標記為 static：代表它屬於類別，不需要任何 VoltageDropDataRow 的實體也能呼叫
        //  用 static 是為了將來可能需要對「整個 rows 清單進行全域性計算」，而不涉及單一列狀態   所有這種功能都可以寫成 public static 方法
        public static void CalculateMarkedLengthTotal(IList<VoltageDropRowModel> rows)
        {
            //產生一份可變的列表 sortedRows，並依照每一列的 LengthTotal 屬性，將資料從小到大排序
            var sortedRows = new List<VoltageDropRowModel>();

            // sortedRows是「我要計算的清單」
            sortedRows.AddRange(rows
                .Where(r => !double.IsNaN(r.LengthTotal))  // 加上這行過濾掉目前不被選取的欄位
                .OrderBy(r => r.LengthTotal));

            // Rows are walked in ascending LengthTotal, and each row's Length becomes the gap to
            // the row before it. For example, totals of 10, 25 and 40 give lengths of 10, 15 and
            // 15. Equal totals give a length of 0.
            VoltageDropRowModel? prev = null;   //prev變數用來保存「前一個」資料列 prev變數存的是前一行的馬克線（檢討區間長度)

            foreach (var curr in sortedRows)
            {
                if (prev != null)
                {
                    var length = curr.LengthTotal - prev.LengthTotal; //把目前這行（curr）的馬克線長度，扣掉「上一行」的長度，得到差值
                    curr.Length = length;   //這個差值會被存到 Length（這個屬性是屬於目前這行物件的）所以兩者各自的 Length 是互不相干的數值
                }
                else
                {
                    curr.Length = curr.LengthTotal;        //表示第一列直接照抄馬克線長度
                }

                prev = curr;
            }

            //把超出計算範圍的剩餘長度設為 NaN
            foreach (var row in rows)
            {
                // Rows left out of the ordering are reset here, so an earlier segment length does
                // not linger.
                if (double.IsNaN(row.LengthTotal))
                {
                    row.Length = double.NaN;
                }
            }
        }



        /// <summary>
        /// 根據使用者所選擇的圖面欄位，計算負載電流累積欄位 LoadCurrentTotal ，並對欄位顯示狀態進行相關判斷
        /// </summary>
        public static void CalculateLoadCurrentTotal(IList<VoltageDropRowModel> detailRows, IList<SystemDiagramRowModel> mainRows, ElementId selectedColumn)
        {
            // detailRows and mainRows are paired by index, so mainRows needs an entry at every
            // index of detailRows. Cells are looked up by the selected column id as a string.
            var analyzedRows = new List<(VoltageDropRowModel row, bool visibleMark, bool visibleFeedIn)>(); //宣告一個「暫時用來分析每列可視狀態與影響欄位」的資料表

            // 一、建立追蹤表：每一筆列都對照當前圖面欄（selectedColumn)的可視狀態進行對應儲存，以供後續判斷是否為 NaN
            for (int i = 0; i < detailRows.Count; i++)
            {
                // ✅ 說明：這裡的 i 是一個「手動加的計數器」，用來逐一遍歷每一列。
                var logicalRow = mainRows[i]; // 當前邏輯列（系統圖圖面表格的內容）

                var displayRow = detailRows[i];  // 對應的原始資料列（系統單線圖計算的結果）


                // 表格資料取得：取得該列對應圖面欄位的可視狀態
                bool hasCell = logicalRow.Cells.TryGetValue(selectedColumn.ToString(), out var cell);

                // 設定兩個影響因子的工具人，跟據後面的條件來判斷 Load 顯示的類型
                bool visibleMark = hasCell && (cell?.IsMarkVisible ?? false);       // 如果是 mark，那計算 LoadTotal 就和一開始的 BuscCapacity 的概念相同，要小於等它
                // A cell that shows both the mark and the feed-in box is handled as a feed-in row
                // by every later step.
                bool visibleFeedIn = hasCell && (cell?.IsFeedInBoxVisible ?? false);   // 而 FeedIn 則和 負載 概念相同，不一樣的是 FeedIn 是要除以 M 的

                // 加入至顯示表格資料清單
                analyzedRows.Add((displayRow, visibleMark, visibleFeedIn));
            }

            // 二、情境 1：馬克圖（mark）優先計算累積負載
            // 取得當前可見且非 FeedIn 行所符合條件的資料

            var markRows = new List<(VoltageDropRowModel row, bool visibleMark, bool visibleFeedIn)>(); // markRows 是顯示表格資料的來源

            // 計算條件：可見且非 FeedIn
            markRows.AddRange(analyzedRows.Where(x => x.visibleMark && !x.visibleFeedIn && !double.IsNaN(x.row.LengthTotal)));

            // The smallest LengthTotal among the mark rows marks the main breaker row, nearest the
            // source. The mark rows are also listed from the farthest to the nearest.
            var mainBreakerLengthTotal = markRows.Count > 0
                ? markRows.Min(x => x.row.LengthTotal)
                : double.NaN;

            // 先保存當前列數據至 markBefore 以供後續計算剩下的表格來源，
            var markBefore = new List<VoltageDropRowModel>();

            // 排序：依長度進行非遞升排序
            markBefore.AddRange(markRows
            .OrderByDescending(x => x.row.LengthTotal)
            .Select(x => x.row)); //取出整筆資料

            // This value stays NaN until the loop reaches the main breaker row.
            var prevMarkCapacity = double.NaN; // 用來保存主開關列計算的累積容量結果

            // 逐列計算累積負載電流
            foreach (var (row, visibleMark, visibleFeedIn) in analyzedRows)
            {
                if (!visibleMark && !visibleFeedIn)
                {
                    row.LoadCurrentTotal = double.NaN;
                    continue;
                }

                // A feed-in row listed before the main breaker row gets NaN here. The second loop
                // below then assigns it the final value.
                if (visibleFeedIn)
                {
                    // 入母線盒行
                    // visibleFeedIn代表欄目名稱為FeedInBox那行
                    row.LoadCurrentTotal = prevMarkCapacity;
                    continue;
                }

                // 使用 visibleMark 計算 (該行不為 FeedIn 但 Mark 欄顯示)
                var currentLength = row.LengthTotal;
                // A mark row sums the load currents of every mark row at the same or a greater
                // LengthTotal. For example, rows at 10, 20 and 30 carrying 5, 7 and 9 A get 21, 16
                // and 9. A NaN load current makes the sum NaN, and a mark row with a NaN
                // LengthTotal matches nothing and gets 0.
                double capacitySum = 0;

                foreach (var m in markBefore)
                {
                    if (m.LengthTotal >= currentLength)
                        capacitySum += m.LoadCurrent;
                }

                row.LoadCurrentTotal = capacitySum;

                // The comparison is exact equality with the minimum, so rows tied at the minimum
                // each store their own, identical sum.
                if (currentLength == mainBreakerLengthTotal)
                {
                    prevMarkCapacity = capacitySum; // 回傳主開關的 Busway
                }
            }

            // 逐列處理 FeedIn 行，帶入主開關的累積容量
            foreach (var (row, visibleMark, visibleFeedIn) in analyzedRows)
            {
                // This pass runs after all mark sums are known, so every feed-in row receives the
                // main breaker's total regardless of its position in the list.
                if (visibleFeedIn)
                {
                    row.LoadCurrentTotal = prevMarkCapacity;
                    continue;
                }
            }
        }


        /// <summary>
        /// 計算負載電流 LoadCurrentTotal 與需求因數 DemandFactor 的乘積，結果存於 BusLoadCurrent
        /// </summary>
        public static void CalculateBusLoadCurrent(IList<VoltageDropRowModel> rows)
        {
            foreach (var currentRow in rows)
            {
                if (double.IsNaN(currentRow.LoadCurrentTotal) || double.IsNaN(currentRow.DemandFactor))
                {
                    currentRow.BusLoadCurrent = double.NaN;
                    continue;
                }

                // For example, a LoadCurrentTotal of 21 A with a demand factor of 80 gives 21 ×
                // 0.8 = 16.8 A. A NaN in either input gives NaN.
                var currentBusLoad = currentRow.LoadCurrentTotal * (currentRow.DemandFactor / PercentDivisor);

                currentRow.BusLoadCurrent = currentBusLoad;
            }

        }

        /// <summary>
        /// 計算此列的區間電壓降（單列）
        /// </summary>
        public void CalculateVoltageDrop()
        {
            // 根據相數轉換係數
            var conversionFactor = Phase switch
            {
                TerminalPartModel.PhaseType.Single => 1,
                TerminalPartModel.PhaseType.Three => 1.732,
                _ => double.NaN
            };

            // The drop is k·I·L·(R·PF + X·√(1−PF²))·0.000001 divided by the cable count, where k
            // is 1 for single phase and 1.732 for three phase. For example, three phase at 100 A
            // over 50 m with R 0.2, X 0.1 and PF 0.8 gives 173.2 × 50 × (0.16 + 0.06) × 0.000001 ≈
            // 0.0019. A power factor that is NaN or outside −1 to 1 gives NaN.
            if (double.IsNaN(conversionFactor))
            {
                // This branch writes the field directly, so no PropertyChanged is raised. The
                // normal path below assigns through VoltageDrop and does raise it.
                _voltageDrop = double.NaN;
                return;
            }

            // 功率因子對應的正弦值
            var invertedPowerFactorRatio = Math.Sqrt(1 - PowerFactor * PowerFactor);

            // 取得配管優先或是 Busway 優先
            var resistanceCurrent = IsCableFeedInBoxRow() ? CableR : ResistanceValue;
            // A feed-in cable row uses the cable R and X and divides by CableCount. Every other
            // row uses TerminalPart's R and X with a count of 1.
            var reactanceCurrent = IsCableFeedInBoxRow() ? CableX : ReactanceValue;
            // 取得配管 CableCount，若不是配管情況，則給 1 值以維持相容性公式計算不報錯
            var cableCount = IsCableFeedInBoxRow() ? CableCount : 1;

            // 計算區間電壓
            var eqResult =
                (
                    conversionFactor // 根據相數轉換係數
                    * BusLoadCurrent // 該列在各種需求因數計算下的複合負載電流
                    * Length // 此列線路的總長
                    * (resistanceCurrent * PowerFactor + reactanceCurrent * invertedPowerFactorRatio) // 此列 R、X 與功率因數的組合阻抗
                    * 0.000001 // 線路長度與阻抗的補償
                );

            // 配管方式計算

            // 將各個電阻抗與長度的積除以該配管條數
            var eqResult_Cable = eqResult / cableCount;

            // === 計算結束 ===

            VoltageDrop = eqResult_Cable; //(bus busway+feedin box)
        }

        /// <summary>
        /// 計算累積電壓降（依長度順序逐列累加）
        /// </summary>
        public static void CalculateVoltageDropTotal(IList<VoltageDropRowModel> rows)
        {
            //產生一份可變的列表 allRows，並依照每一列的 LengthTotal 屬性，將資料從小到大排序
            var allRows = new List<VoltageDropRowModel>();

            // The running sum goes over every row with a numeric drop, ordered by LengthTotal,
            // where a NaN total sorts first. For example, drops of 1.0, 0.5 and 0.8 give totals of
            // 1.0, 1.5 and 2.3.
            allRows.AddRange(rows.Where(r => !double.IsNaN(r.VoltageDrop)).OrderBy(r => r.LengthTotal));

            // 從零開始累積計算
            double totalAcc = 0;

            foreach (var curr in allRows)
            {
                totalAcc += curr.VoltageDrop;
                curr.VoltageDropTotal = totalAcc;
            }

            // 將不參與計算的欄位設為 NaN
            foreach (var row in rows.Where(r => double.IsNaN(r.VoltageDrop)))
            {
                // Rows without a drop get a NaN total instead of keeping an old one.
                row.VoltageDropTotal = double.NaN;
            }
        }

        /// <summary>
        /// 計算此列的電壓降率（VoltageDropRate）
        /// 必須在 VoltageDropTotal 與 Voltage 都已設好後才可呼叫
        /// </summary>
        public double CalculateVoltageDropRate()
        {
            if (double.IsNaN(VoltageDropTotal) || Tr == null || IsVoltageInvalid)
            {
                VoltageDropRate = double.NaN;
                return double.NaN;
            }

            // For example, a total drop of 2.3 V on a 380 V supply gives 2.3 / 380 × 100 ≈ 0.605
            // percent.
            var rate = VoltageDropTotal / Tr.Voltage * PercentDivisor;
            VoltageDropRate = rate;
            return rate;
        }

        /// <summary>
        /// 這是一個「覆蓋資料計算流程」的輔助方法：
        /// 給定任意的 R、X、VD，重新試算電壓降率（通常是脫逸使用，例如 UI 試算用）。
        /// </summary>
        public (double VoltageDropRate, double VdDrop) CulculateVoltageDropRate(double resistance, double reactance, double voltageDropTotal)
        {
            // 根據相數轉換係數
            var conversionFactor =
                Phase == TerminalPartModel.PhaseType.Three ? 1.732 :
                Phase == TerminalPartModel.PhaseType.Single ? 1.0 : 0;

            // This uses the same formula as CalculateVoltageDrop with the given R and X and a
            // count of 1. An unknown phase gives a factor of 0 here, not NaN, so the section drop
            // becomes 0.
            var powerFactorInverted = Math.Sqrt(1 - PowerFactor * PowerFactor);

            // 假設配管
            var conductorCount = 1;

            // 直接計算區間電壓
            var eqResult =
                (conversionFactor
                * BusLoadCurrent
                * Length
                * (resistance * PowerFactor + reactance * powerFactorInverted)
                * 0.000001) / conductorCount;

            // The section drop is added to the caller's total without touching this row's
            // properties.
            voltageDropTotal += eqResult;

            // This divides by Tr.Voltage with no null or validity check, so Tr must already be
            // set.
            var eqResult_Rate = voltageDropTotal / Tr.Voltage * PercentDivisor;

            // The result returns the new rate together with the section drop, not the new total.
            return (eqResult_Rate, eqResult);
        }

        //=== 統一計算函式 ===
        /// <summary>
        /// 對整張資料表一次性檢查與更新所有欄位數據，用於最初匯入或表格更動時
        /// </summary>
        /// <param name="rows">資料列清單</param>
        public static void CalculateAllVoltageDropValues(IList<VoltageDropRowModel> rows)
        {
            // 先算每一行的 VoltageDrop
            foreach (var pipe in rows)
            {
                // Every row's drop must exist before the totals are summed, and the totals must
                // exist before the rates are computed.
                pipe.CalculateVoltageDrop();
            }

            // 再算每一行的 VoltageDropTotal（累積值）
            CalculateVoltageDropTotal(rows);

            // 最後針對每一行確定 VoltageDropRate
            foreach (var pipe in rows)
            {
                // Each rate depends on the total stored by CalculateVoltageDropTotal and on Tr's
                // voltage.
                pipe.CalculateVoltageDropRate();
            }
        }

        /// <summary>
        /// 通知 Voltage 與 VoltageDropRate 已變動，用來觸發 UI 綁定更新。
        /// </summary>
        public void NotifyVoltageChanged()
        {
            // This lets callers refresh the bindings after changing Tr.Voltage directly, which the
            // Voltage setter would otherwise announce.
            OnPropertyChanged(nameof(Voltage));
            OnPropertyChanged(nameof(IsVoltageInvalid));
            OnPropertyChanged(nameof(VoltageDropRate));
            OnPropertyChanged(nameof(IsVoltageDropRateOverAllowable));
        }

        public bool IsCableFeedInBoxRow()
        {
            // Both conditions are required: a cable row without IsFeedInBox, or a feed-in row that
            // is not a cable, is handled as an ordinary row.
            return TerminalPart?.IsCable == true && IsFeedInBox;
        }

        private T TryGetCableValue<T>(Func<T?> getter, T defaultValue) where T : struct
        {
            // Non-cable or missing parts give the default. For double values, NaN is also treated
            // as missing.
            if (TerminalPart == null || !TerminalPart.IsCable) return defaultValue;

            var value = getter();
            if (value == null) return defaultValue;

            if (typeof(T) == typeof(double) && double.IsNaN(Convert.ToDouble(value)))
                return defaultValue;

            return value.Value;
        }

        private string TryGetCableValue(Func<string?> getter, string defaultValue)
        {
            // Null or empty text gives the default.
            if (TerminalPart == null || !TerminalPart.IsCable) return defaultValue;

            var value = getter();
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        public void ResetOriginalPowerFactor()
        {
            // After this call, the next PowerFactor edit records a new original value.
            OriginalPowerFactorValue = null;
        }

        public void ResetOriginalDemandFactor()
        {
            // After this call, the next DemandFactor edit records a new original value.
            OriginalDemandFactorValue = null;
        }

        // ==== PropertyChanged ====

        // UI 綁定事件
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public void NotifyPowerFactorChanged()
        {
            OnPropertyChanged(nameof(PowerFactor));
        }

        protected bool SetProperty<T>(ref T field, T value,
            [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // The default equality treats NaN as equal to NaN, so writing NaN over NaN returns
            // false and raises nothing.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public enum TrPosition
        {
            Top,
            Bottom
        }
    }
}
