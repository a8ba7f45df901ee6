/*
 * Backs a WPF window that lays out electrical systems as columns over a grid of rows and computes
 * voltage drop for the system column the user selects. The constructor loads the frequency, ini
 * settings and JSON spec data into impedance and size lookups, then runs the model checks;
 * Initialize then builds the main rows, the column groups for the display mode, and one cached
 * detail table per system column. Selecting a column (index 4 and up, mapped into
 * DynamicColumnNames) rebuilds that system's rows, stores them through the cache provider and
 * copies them into DetailTable, whose row edits come back through OnDetailRowPropertyChanged.
 * Toggling marks, editing loads or changing the frequency recomputes the affected systems, footers
 * and warning flags, and HasUnsavedChanges decides whether closing asks to apply first. Messages
 * and dialogs are requested from the view through events and delegates, except for the
 * load-settings error box.
 */
using Autodesk.Revit.DB;
using ObteRo.Commands;
using ObteRo.Models.VoltageDropCalculation;
using static ObteRo.Models.VoltageDropCalculation.CableModels;
using ObteRo.OpeningFromButton.Utils;
using ObteRo.Services.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace ObteRo.ViewModel
{
    /// <summary>
    /// 電圧降下計算書＿系統図Windowの ViewModel
    /// </summary>
    public class VoltageDropCalculationViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Public field handed in by the dependencies; ApplyLoadEdits and ApplyToModelButtonClick
        /// push each new load list into it so that it and LoadModels hold the same list.
        /// </summary>
        public ILoadDefinitionProvider LoadProvider;
        /// <summary>
        /// Cable entries keyed by (size, count). SplitCableRapping fills it, a later entry with the
        /// same pair replaces the earlier one, and HandleDetailCableSizeChanged looks edited rows
        /// up here.
        /// </summary>
        public Dictionary<(double Size, double Count), SizeToLabelMapEntry> CableDict = [];
        /// <summary>
        /// Asked before an optimization runs; the view returns true to go ahead. When nothing is
        /// attached, the null result is read as false, so the action is cancelled.
        /// </summary>
        public Func<string, string, MessageBoxImage, bool>? RequestConfirm;
        /// <summary>
        /// Asked by HandleWindowClosing when there are unsaved changes; true means apply to the
        /// model before closing. When nothing is attached, the window closes without applying.
        /// </summary>
        public Func<bool>? RequestCloseConfirmation;
        #region フィールド

        private bool _isDetailVisible;
        /// <summary>
        /// Starts at 0, which is below the first system column index of 4, so the window opens with
        /// no system selected.
        /// </summary>
        private int _selectedColumnIndex = 0;
        /// <summary>
        /// Chooses how UpdateParentGroups builds the column groups; only TR and EPS produce any
        /// groups.
        /// </summary>
        private DisplayMode _displayMode = DisplayMode.TR; // デフォルトは TR

        /// <summary>
        /// Backing value for SelectedFrequency; the constructor writes it directly, so
        /// OnFrequencyChanged does not run during construction.
        /// </summary>
        private int _selectedFrequency;
        private readonly VoltageDropCsvExportService _voltageDropCsvExportService;
        private readonly IVoltageDropProjectParameterRepository _parameterRepository;

        private readonly IOverlayHeaderService _overlayHeaderService;

        /// <summary>
        /// Filled by LoadSettings from the ini file; its AllowableVoltageDropRate is read every
        /// time a system's rows are recalculated.
        /// </summary>
        private VoltageDropSettings _settings;

        /// <summary>
        /// PB-PJ マッピング辞書の初回構築が完了済みかを判定するフラグ。
        /// 初回のみ BuildFromComponents を呼ぶ。
        /// </summary>
        private bool _pbPjMappingInitialized;

        /// <summary>系統 Id ごとにキャッシュした DetailTableBuilder。</summary>
        private readonly Dictionary<ElementId, IDetailTableBuilder> _builderBySystem = [];
        #endregion

        /// <summary>
        /// All services come from the dependency bundle. The frequency has to be set before
        /// LoadSettings, because BuildCableSpecDictionary keeps only spec rows for
        /// SelectedFrequency.
        /// </summary>
        public VoltageDropCalculationViewModel(VoltageDropDependencies deps)
        {
            SystemDiagramBuilder = deps.DiagramBuilder;
            _overlayHeaderService = deps.HeaderService;
            DetailTableBuilder = deps.DetailBuilder;
            TrDefinitionProvider = deps.TrProvider;
            FloorService = deps.FloorService;
            LoadProvider = deps.LoadProvider;
            TerminalPartProvider = deps.TerminalPartProvider;
            CacheProvider = deps.CacheProvider;
            LengthCalculatorService = deps.LengthCalculatorService;
            PbConnectionValidator = deps.PbConnectionValidator;
            PbPjMappingService = deps.PbPjMappingService;
            PluginJoinerProvider = deps.PluginJoinerProvider;
            PbPjMappingBuilder = deps.PbPjMappingBuilder;
            PbCapacityAfOptimizationService = deps.PbCapacityAfOptimizationService;
            BusSizeOptimizationService = deps.BusSizeOptimizationService;
            ModelApplyService = deps.ModelApplyService;
            PbTypeApplyService = deps.PbTypeApplyService;
            PjAvailabilityService = deps.PjAvailabilityService;
            LoadCsvReader = deps.LoadCsvReader;
            LoadCsvWriter = deps.LoadCsvWriter;
            PbTypeRatingsProvider = deps.PbTypeRatingsProvider;
            _parameterRepository = deps.ParameterRepository;
            _voltageDropCsvExportService = deps.VoltageDropCsvExportService;
            // Subscribes before any row is added, so every row that enters DetailTable gets the
            // property-change handler.
            DetailTable.CollectionChanged += DetailTable_CollectionChanged;

            // The stored frequency decides which impedance rows LoadSettings picks up.
            _parameterRepository.EnsureSharedParameterBound();
            _parameterRepository.InitializeDefaultFrequency();
            // FrequencyList is set by its initializer before this body runs, so FrequencyList[0]
            // is available here: with no stored value the frequency becomes 50.
            _selectedFrequency = _parameterRepository.LoadFrequency() ?? FrequencyList[0];

            // Errors while loading settings are caught and shown inside LoadSettings, so the
            // constructor goes on with whatever lookups were filled before the failure.
            LoadSettings();
            InitializeAfRatings();

            // The model's inputs are checked once before the window opens, in the order their
            // data needs: TRs, then end parts (after LoadSettings has filled their spec tables),
            // then loads. A check that throws keeps the window from opening.
            TrDefinitionProvider.ShowTrValidationErrors();
            // The TR definitions are read once here and shared by the three terminal-part checks
            // that follow.
            var trDefinitions = TrDefinitionProvider.GetTrDefinitions();
            TerminalPartProvider.ShowSystemNumberValidationErrors(trDefinitions);
            TerminalPartProvider.ShowCableSizeValidationErrors(trDefinitions);
            TerminalPartProvider.ValidatePowerFactor(trDefinitions);
            // LoadModels must be set here, because UpdateParentGroups in EPS mode and
            // AssignRouteLengthsToLoads read it later.
            LoadModels = LoadProvider.GetLoadDefinitions();
            LoadProvider.ShowLoadValidationErrors();
            LoadProvider.ValidateRoomName();
            LoadProvider.ValidateDemandFactor();
        }

        #region プロパティ

        // メイン行モデルコレクション
        public ObservableCollection<SystemDiagramRowModel> MainRows { get; set; } = [];

        // フッター行モデルコレクション
        public ObservableCollection<SystemDiagramRowModel> FooterRows { get; set; } = [];

        // 詳細行（選択列向け）
        public ObservableCollection<VoltageDropRowModel> DetailTable { get; set; } = [];


        /// <summary>構造変更後に確定するため View（行範囲選択）で測定した行幅配列を保持・バインドする。</summary>
        public ObservableCollection<double> ParentHeaderColumnWidths { get; set; } = [];

        /// <summary>オーバーレイヘッダーの列タイトル配列を保持・バインドする。</summary>
        public ObservableCollection<string> ParentHeaderTexts { get; set; } = [];

        /// <summary>
        /// 上部ヘッダー（母線／木箱単位）用の論理グループコレクション。
        /// Grid.ColumnSpan を持たない軽量モデルのみを保持するため、構造変更のたびに再構築できる。
        /// </summary>
        public ObservableCollection<ParentColumnGroup> ParentGroups { get; } = [];
        /// <summary>
        /// Starts as the builder from the dependencies and is replaced by the selected system's
        /// builder in UpdateDetailTableForSelectedColumn, or by a new one in
        /// OptimizeBusSizeButtonClick; BuildEmptyRow on it fills DetailTable when nothing is
        /// selected.
        /// </summary>
        public IDetailTableBuilder DetailTableBuilder { get; private set; } = null!;
        public ISystemDiagramBuilder SystemDiagramBuilder { get; }
        public IFloorService FloorService { get; }
        public ITrDefinitionProvider TrDefinitionProvider { get; }
        public ITerminalPartProvider TerminalPartProvider { get; }
        public IDetailTableCacheProvider CacheProvider { get; }
        public IRouteLengthCalculatorService LengthCalculatorService { get; }
        public IPbConnectionValidator PbConnectionValidator { get; }
        public IPbPjMappingService PbPjMappingService { get; }
        public IPluginJoinerProvider PluginJoinerProvider { get; }
        public IPbPjMappingBuilder PbPjMappingBuilder { get; }
        public IPbCapacityAfOptimizationService PbCapacityAfOptimizationService { get; }
        public IBusSizeOptimizationService BusSizeOptimizationService { get; }
        public IModelApplyService ModelApplyService { get; }
        public IPbTypeApplyService PbTypeApplyService { get; }
        public IPjAvailabilityService PjAvailabilityService { get; }
        public ILoadCsvReader LoadCsvReader { get; }
        public ILoadCsvWriter LoadCsvWriter { get; }
        public IPbTypeRatingsProvider PbTypeRatingsProvider { get; }

        public bool IsDetailVisible
        {
            get => _isDetailVisible;
            set
            {
                _isDetailVisible = value;
                OnPropertyChanged(nameof(IsDetailVisible));
            }
        }

        /// <summary>
        /// Indices from 4 up select DynamicColumnNames[index - 4]; lower values or values past the
        /// last system mean no selection.
        /// </summary>
        public int SelectedColumnIndex
        {
            get => _selectedColumnIndex;
            set
            {
                // Setting the index that is already selected toggles the selection off to -1; for
                // example, clicking column 5 twice gives 5 and then -1. Setting -1 while already
                // at -1 stays -1.
                if (_selectedColumnIndex == value)
                {
                    _selectedColumnIndex = -1; // ← 選択解除
                }
                else
                {
                    _selectedColumnIndex = value;
                    // A new selection first asks the view to cancel any row being edited, because
                    // the detail rows are replaced right after.
                    RaiseRequestCancelEditing();
                }
                OnPropertyChanged(nameof(SelectedColumnIndex));
                // Runs on every set, including a deselect, so DetailTable always matches the
                // current selection.
                UpdateDetailTableForSelectedColumn();
            }
        }

        // 列名リスト
        public List<ElementId> DynamicColumnNames
        {
            get
            {
                // Built fresh on every read by flattening each group's children in group order;
                // its position in this list plus 4 is the grid column index.
                var list = new List<ElementId>();
                list.AddRange(ParentGroups.SelectMany(g => g.Children));
                return list;
            }
        }

        /// <summary>
        /// Only the groups are rebuilt here; headers, TR markers and the selection are refreshed by
        /// RebuildAll, which callers run after a mode change.
        /// </summary>
        public DisplayMode CurrentDisplayMode
        {
            get => _displayMode;
            set
            {
                if (_displayMode != value)
                {
                    _displayMode = value;
                    UpdateParentGroups();
                    OnPropertyChanged(nameof(CurrentDisplayMode));
                    OnPropertyChanged(nameof(ParentGroups));
                }
            }
        }

        /// <summary>
        /// Filled together with HeaderTexts by UpdateParentGroupsAndHeaders;
        /// ParentHeaderColumnWidths and ParentHeaderTexts are a separate pair filled by
        /// RebuildOverlayHeaders.
        /// </summary>
        public ObservableCollection<double> ColumnWidths { get; } = [];
        public ObservableCollection<string> HeaderTexts { get; } = [];
        /// <summary>TR グループ化モードで「最下層」とみなすグループキー（TR辞書）。</summary>
        public HashSet<(string grp, string root)> BottomMostTrGroupKeys { get; private set; } = [];
        /// <summary>
        /// The only frequencies accepted by the spec data, since GetRequiredFrequency throws for
        /// any other value.
        /// </summary>
        public List<int> FrequencyList { get; } = [50, 60];

        public int SelectedFrequency
        {
            get => _selectedFrequency;
            set
            {
                // An equal value returns early, so picking the current frequency again neither
                // saves it nor recalculates anything.
                if (_selectedFrequency == value) return;
                _selectedFrequency = value;
                OnPropertyChanged(nameof(SelectedFrequency));
                OnFrequencyChanged();
            }
        }

        //インピーダンス辞書
        public Dictionary<string, (double Resistance, double Reactance)> BusDuctDict { get; } = [];

        //幹線設定シート用
        public List<CableSpecification> CableSpecifications { get; set; } = [];

        // サイズ
        public ObservableCollection<string> OptimizeSinglePhaseBusSizeList { get; set; } = [];
        public ObservableCollection<string> OptimizeThreePhaseBusSizeList { get; set; } = [];
        /// <summary>
        /// Spec name to size list for single-phase and three-phase entries, filled by
        /// SplitCableLabels from 50 Hz Al rows only and sorted by the first number in each size.
        /// </summary>
        private Dictionary<string, List<string>> SinglePhaseSizesBySpec { get; set; } = [];
        private Dictionary<string, List<string>> ThreePhaseSizesBySpec { get; set; } = [];

        // ケーブル設定ファイル用
        public List<SizeToLabelMapEntry> CableSizeList { get; set; } = [];
        /// <summary>
        /// Distinct cable types across all wirings, in first-seen order; WiringCableDict holds the
        /// cable types for each wiring.
        /// </summary>
        public List<string> WiringList { get; set; } = [];
        public Dictionary<string, List<string>> WiringCableDict { get; set; } = [];
        public ObservableCollection<string> BusductSpecList { get; set; } = [];

        // ボタン押下コマンド
        public ICommand LoadEditDialogCommand => new RelayCommand(OpenLoadEditDialog);
        /// <summary>
        /// Each read of a command property returns a new RelayCommand around the matching button
        /// method.
        /// </summary>
        public ICommand OptimizePbCapacityAfCommand => new RelayCommand<object>(_ => OptimizePbCapacityAfButtonClick());
        public ICommand OptimizeBusSizeCommand => new RelayCommand<object>(_ => OptimizeBusSizeButtonClick());
        public ICommand ApplyToModelCommand => new RelayCommand<object>(_ => ApplyToModelButtonClick());
        public ICommand ExportCsvCommand => new RelayCommand(ExportCsv);

        /// <summary>
        /// Column index of the cell being edited, or -1 when no edit is in progress.
        /// </summary>
        public int EditingColumnIndex { get; private set; } = -1;

        /// <summary>
        /// Distinct system keys taken from the footer cells of all footer rows, in first-seen
        /// order; rows without footer cells are skipped.
        /// </summary>
        public List<string> FooterSystemIds
        {
            get
            {
                var ids = new List<string>();
                ids.AddRange(FooterRows
                    .Where(r => r.Footer?.FooterCells != null)
                    .SelectMany(r => r.Footer!.FooterCells!.Keys)
                    .Distinct());
                return ids;
            }
        }
        /// <summary>
        /// The load list the rows and footers are built from; it is replaced, not edited in place,
        /// by ApplyLoadEdits and ApplyToModelButtonClick.
        /// </summary>
        public List<LoadModel> LoadModels { get; private set; } = [];

        // 差分登録用に保持
        public List<LoadModel> DeletedLoads { get; private set; } = [];

        // AF定格値リスト
        public ObservableCollection<double> AfRatings { get; } = [];
        /// <summary>
        /// 負荷情報設定ボタン押下時に View へ編集ダイアログの表示を要求するイベント。
        /// 編集対象の負荷リストを引数に渡す。
        /// </summary>
        public event Action<List<LoadModel>>? RequestLoadEditDialog;

        /// <summary>CSV保存ダイアログの表示を View に要求します。選択したパスを返します。</summary>
        public event Func<string>? RequestSaveCsvFile;
        #endregion

        #region 補助メソッド

        /// <summary>
        /// The view picks the path through RequestSaveCsvFile; no handler, a cancelled dialog or an
        /// empty path ends the export without a message.
        /// </summary>
        private void ExportCsv()
        {
            var path = RequestSaveCsvFile?.Invoke();
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // Writes the main and footer rows as they are shown; a write error is caught and
                // reported through RequestMessage instead of being thrown.
                _voltageDropCsvExportService.Write(path, MainRows, FooterRows);
                RequestMessage?.Invoke($"CSV出力完了\n\n出力先：{path}", "CSV出力", MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                RequestMessage?.Invoke($"CSV出力中にエラーが発生しました\n{ex.Message}", "エラー", MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// PbTypeRatingsProvider からマスターデータを読み出し、AF定格値コレクションを初期化する。
        /// ObservableCollection が View にバインドされているため、同じインスタンスに対して
        /// 重複追加しないよう事前に一覧を構築してから追加する。
        /// </summary>
        private void InitializeAfRatings()
        {
            // Fills the list with the ratings of every spec; values that are NaN or not positive
            // are dropped, duplicates are removed and the rest are sorted ascending. For example,
            // 225, NaN, 100, 225 and 0 give 100 and 225.
            var distinctRatings = PbTypeRatingsProvider.GetAllRatings()
                .Where(rating => !double.IsNaN(rating) && rating > 0)
                .Distinct()
                .OrderBy(rating => rating)
                .ToList();

            foreach (var rating in distinctRatings)
            {
                AfRatings.Add(rating);
            }
        }

        /// <summary>
        /// 指定 Spec に対して PbTypeRatingsProvider に登録された AF 定格値候補をコレクションへ展開する。
        /// 呼び出し元は、明細セルの Spec が変更されＰВのオプション定格値を更新したい時点で利用する。
        /// 事前に AfRatings をクリアして重複を防ぐほか、AF 定格値が昇順になるようソートして追加する。
        /// </summary>
        public void UpdateAfRatingsForSpec(string busSpec)
        {
            // An empty spec leaves the current ratings as they are; otherwise the list is cleared
            // and refilled with the spec's ratings, filtered and sorted the same way as at
            // start-up.
            if (string.IsNullOrEmpty(busSpec)) return;
            AfRatings.Clear();
            var distinctRatings = PbTypeRatingsProvider.GetRatings(busSpec)
                .Where(rating => !double.IsNaN(rating) && rating > 0)
                .Distinct()
                .OrderBy(rating => rating)
                .ToList();
            foreach (var rating in distinctRatings)
            {
                AfRatings.Add(rating);
            }
        }

        /// <summary>DetailTable の要素に変更通知用ハンドラを登録・解除する。生成時に登録漏れによる未更新を防ぐ。</summary>
        private void DetailTable_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Replacing DetailTable[i] reports the new row in NewItems and the old one in
            // OldItems, so the handler moves to the new row. Rows leave DetailTable only through
            // RemoveAt and index assignment, both of which report OldItems.
            if (e.NewItems is not null)
            {
                foreach (VoltageDropRowModel item in e.NewItems)
                {
                    item.PropertyChanged += OnDetailRowPropertyChanged;
                }
            }
            if (e.OldItems is not null)
            {
                foreach (VoltageDropRowModel item in e.OldItems)
                {
                    item.PropertyChanged -= OnDetailRowPropertyChanged;
                }
            }
        }

        /// <summary>
        /// 明細行のプロパティ変更時、変更内容に応じて未反映フラグを立て、必要な再計算を行います。
        /// </summary>
        private void OnDetailRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A spec or size edit copies the value to the other rows of the system, then rebuilds
            // and refreshes the detail table; a cable-size edit does its own rebuild, and the
            // other fields only mark unsaved changes or recheck limits.
            if (sender is not VoltageDropRowModel editedRow) return;

            switch (e.PropertyName)
            {
                case nameof(VoltageDropRowModel.BusductSpec):
                    HasUnsavedChanges = true;
                    HandleDetailBusductSpecChanged(editedRow);
                    UpdateDetailTableForSelectedColumn();
                    RefreshView();
                    break;
                case nameof(VoltageDropRowModel.BusductSize):
                    HasUnsavedChanges = true;
                    HandleDetailBusductSizeChanged(editedRow);
                    UpdateDetailTableForSelectedColumn();
                    RefreshView();
                    break;
                case nameof(VoltageDropRowModel.CableSizeLabel):
                    HasUnsavedChanges = true;
                    HandleDetailCableSizeChanged(editedRow);
                    break;
                case nameof(VoltageDropRowModel.PbCapacityAf):
                    HasUnsavedChanges = true;
                    UpdateOverLimitFlags();
                    break;
                case nameof(VoltageDropRowModel.Voltage):
                    // Voltage and demand factor are NaN when the cell is left blank, so clearing a
                    // cell does not count as a change.
                    if (double.IsNaN(editedRow.Voltage)) break; // 空欄指定時は変更扱いにしない
                    HasUnsavedChanges = true;
                    break;
                case nameof(VoltageDropRowModel.DemandFactor):
                    if (double.IsNaN(editedRow.DemandFactor)) break; // 空欄指定時は変更扱いにしない
                    HasUnsavedChanges = true;
                    break;
                case nameof(VoltageDropRowModel.PowerFactor):
                    HasUnsavedChanges = true;
                    break;
            }
        }

        private void HandleDetailBusductSpecChanged(VoltageDropRowModel changedRow)
        {
            // Works only while a system column is selected, so
            // DynamicColumnNames[SelectedColumnIndex - 4] is in range.
            if (SelectedColumnIndex < 4 || SelectedColumnIndex >= 4 + DynamicColumnNames.Count) return;
            // An edit on a feed-in box row is not copied to the other rows.
            if (changedRow.IsFeedInBox) return;

            // The impedance is looked up once from the edited row's phase, spec and size, and the
            // same pair is written to every row that is changed.
            var (resistance, reactance) = GetResistanceReactanceValue(changedRow);
            var systemId = DynamicColumnNames[SelectedColumnIndex - 4];
            RaiseRequestCancelEditing();
            for (int i = 0; i < DetailTable.Count; i++)
            {
                // DetailTable and MainRows are matched by index, so only rows whose cell for the
                // selected system shows the mark take the new spec; this needs MainRows to be at
                // least as long as DetailTable.
                if (!MainRows[i].Cells.TryGetValue(systemId.ToString(), out var cell) || !cell.IsMarkVisible) continue;
                var row = DetailTable[i];
                row.BusductSpec = changedRow.BusductSpec;
                row.ResistanceValue = resistance;
                row.ReactanceValue = reactance;
            }
        }

        private void HandleDetailBusductSizeChanged(VoltageDropRowModel changedRow)
        {
            // Same rules as the spec change, except that feed-in box rows are not skipped, so a
            // size edit on one of them is copied too.
            if (SelectedColumnIndex < 4 || SelectedColumnIndex >= 4 + DynamicColumnNames.Count) return;

            var (resistance, reactance) = GetResistanceReactanceValue(changedRow);
            var systemId = DynamicColumnNames[SelectedColumnIndex - 4];
            RaiseRequestCancelEditing();
            for (int i = 0; i < DetailTable.Count; i++)
            {
                if (!MainRows[i].Cells.TryGetValue(systemId.ToString(), out var cell) || !cell.IsMarkVisible) continue;
                var row = DetailTable[i];
                row.BusductSize = changedRow.BusductSize;
                row.ResistanceValue = resistance;
                row.ReactanceValue = reactance;
            }
        }

        private void HandleDetailCableSizeChanged(VoltageDropRowModel changedRow)
        {
            // The lookup uses the edited row's current size and count; a pair missing from
            // CableDict leaves every row unchanged and skips the rebuild.
            if (SelectedColumnIndex < 4 || SelectedColumnIndex >= 4 + DynamicColumnNames.Count) return;
            var systemId = DynamicColumnNames[SelectedColumnIndex - 4];
            var key = (changedRow.CableSize, changedRow.CableCount);
            if (!CableDict.TryGetValue(key, out var conf)) return;

            for (int i = 0; i < DetailTable.Count; i++)
            {
                // Unlike the busduct edits, the cable values go to rows whose cell shows the
                // feed-in box for the selected system, not to marked rows.
                if (!MainRows[i].Cells.TryGetValue(systemId.ToString(), out var cell) || !cell.IsFeedInBoxVisible) continue;
                RaiseRequestCancelEditing();
                var row = DetailTable[i];
                row.CableSizeLabel = conf.CableSizeRaw;
                row.CableSize = conf.Size;
                row.CableCount = conf.Count;
                row.CableR = conf.Resistance;
                row.CableX = conf.Reactance;
            }
            RaiseRequestCancelEditing();
            UpdateDetailTableForSelectedColumn();
            RefreshView();
        }

        private (double resistance, double reactance) GetResistanceReactanceValue(VoltageDropRowModel row)
        {
            // The key must match the one built in BuildCableSpecDictionary: phase digit, then
            // spec, then size. For example, phase 3, spec "A" and size "400" give "3A400". A
            // combination that was not loaded for the current frequency, or that is not Al, keeps
            // the row's current resistance and reactance.
            var key = ((int)row.Phase).ToString() + row.BusductSpec + row.BusductSize;
            return BusDuctDict.TryGetValue(key, out var value) ? value : (row.ResistanceValue, row.ReactanceValue);
        }

        public void OptimizePbCapacityAfButtonClick()
        {
            // Checked in order: ratings exist, a system is selected, the service finds something
            // to optimize, and the user confirms. Each failed check shows its own message and
            // stops.
            if (AfRatings == null || AfRatings.Count == 0)
            {
                RequestMessage?.Invoke("AF定格値が未設定のため、最適化を実行できません。", "エラー", MessageBoxImage.Error);
                return;
            }
            if (SelectedColumnIndex < 4 || SelectedColumnIndex >= 4 + DynamicColumnNames.Count)
            {
                RequestMessage?.Invoke("系統未選択の状態では分岐容量最適化が実行できません。", "エラー", MessageBoxImage.Error);
                return;
            }

            var selectedColumn = DynamicColumnNames[SelectedColumnIndex - 4];

            if (!PbCapacityAfOptimizationService.HasOptimizableTargets(MainRows, selectedColumn))
            {
                RequestMessage?.Invoke("最適化できる負荷がありません。", "エラー", MessageBoxImage.Error);
                return;
            }

            var systemName = GetSelectedSystemName(selectedColumn);
            // With no confirm handler the null result becomes false, so the run is reported as
            // cancelled.
            var confirm = RequestConfirm?.Invoke($"系統 {systemName} に紐づく負荷に対して分岐容量最適化を実行してもよろしいですか？", "確認", MessageBoxImage.Question) ?? false;
            if (!confirm)
            {
                RequestMessage?.Invoke("分岐容量の最適化をキャンセルしました。", "キャンセル", MessageBoxImage.Information);
                return;
            }

            try
            {
                // The service changes MainRows for the selected system using the current
                // AfRatings, which UpdateAfRatingsForSpec has narrowed to the selected system's
                // spec when the column was selected.
                PbCapacityAfOptimizationService.OptimizePbCapacityAf(MainRows, selectedColumn, AfRatings);

                UpdateDetailTableForSelectedColumn();
                UpdateOverLimitFlags();
                HasUnsavedChanges = true;
                RequestMessage?.Invoke("分岐容量の最適化が完了しました。", "完了", MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                RequestMessage?.Invoke($"分岐容量最適化中にエラーが発生しました：{ex.Message}", "エラー", MessageBoxImage.Error);
            }
        }

        /// <summary>インピーダンス最小化の幹線制限サイズ最適化。詳細説明は BusSizeOptimizationService を参照。</summary>
        public void OptimizeBusSizeButtonClick()
        {
            // Needs a system column to be selected; everything after this check runs inside the
            // try, so any error ends up as a message.
            if (SelectedColumnIndex < 4 || SelectedColumnIndex >= 4 + DynamicColumnNames.Count)
            {
                RequestMessage?.Invoke("系統未選択の状態では幹線サイズ最適化が実行できません。", "エラー", MessageBoxImage.Error);
                return;
            }
            try
            {
                var selectedColumn = DynamicColumnNames[SelectedColumnIndex - 4];
                var trDefinitions = TrDefinitionProvider.GetTrDefinitions();
                var tpList = TerminalPartProvider.GetStartTerminalPartsOnly(trDefinitions);
                // A selected column with no start terminal part, or one without a TR definition,
                // throws here, and the catch below shows it as an optimization error.
                var matchingTr = tpList.FirstOrDefault(p => p.ElementId == selectedColumn)?.TrDefinition ?? throw new ArgumentNullException("matchingTr");
                var tpModel = tpList.FirstOrDefault(p => p.ElementId == selectedColumn) ?? throw new ArgumentNullException("tpModel");
                // The optimization uses a builder made for this column rather than the one from
                // _builderBySystem, and it stays in DetailTableBuilder afterwards.
                DetailTableBuilder = new DetailTableBuilder(matchingTr, tpModel);

                var optData = new BusSizeOptimizationData
                {
                    SelectedColumn = selectedColumn,
                    TerminalPart = tpModel,
                    DetailTable = DetailTable,
                    MainRows = MainRows,
                    BusDuctDict = BusDuctDict,
                    OptimizeThreePhaseList = OptimizeThreePhaseBusSizeList,
                    OptimizeSinglePhaseList = OptimizeSinglePhaseBusSizeList
                };
                // The data hands over the live DetailTable, MainRows, impedance lookup and the
                // size lists as they stand now; UpdateSizeListForSpec replaces those list
                // instances later instead of changing them.
                BusSizeOptimizationService.OptimizeBusSize(optData);

                UpdateDetailTableForSelectedColumn();
                HasUnsavedChanges = true;
                RequestMessage?.Invoke("幹線サイズの最適化が完了しました。", "完了", MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                RequestMessage?.Invoke($"幹線サイズ最適化中にエラーが発生しました：{ex.Message}", "エラー", MessageBoxImage.Error);
            }
        }

        private bool ApplyToModelButtonClick()
        {
            try
            {
                // The joiner cache is rebuilt from the current component map before ApplyModel, so
                // the apply step works on the present connections.
                var trDefinitions = TrDefinitionProvider.GetTrDefinitions();
                var terminalParts = TerminalPartProvider.GetStartTerminalPartsOnly(trDefinitions);
                var systemComponentMap = LengthCalculatorService.BuildSystemComponentMap(terminalParts);

                var allComponents = new List<ComponentModel>();
                allComponents.AddRange(systemComponentMap.SelectMany(kv => kv.Value));

                PluginJoinerProvider.BuildCacheFromComponents(allComponents);

                // DeletedLoads holds the deletions passed in by the last ApplyLoadEdits call.
                ModelApplyService.ApplyModel(DeletedLoads);
                var updatedLoads = ModelApplyService.GetUpdatedLoads();

                LoadModels = updatedLoads;
                // プロバイダ側の参照を確実に新しい LoadModels に差し替える。
                LoadProvider.SetLoadDefinitions(updatedLoads);

                // After the loads are replaced, every row, group, detail cache and overlay is
                // rebuilt, and the view is asked to rebuild its columns.
                Initialize();
                UpdateDetailTableForSelectedColumn();
                RequestRebuildColumns?.Invoke();

                HasAppliedToModelOnce = true;
                // Unsaved changes are cleared only on success; a cancel or an error keeps the
                // flag, and the false result lets HandleWindowClosing keep the window open.
                HasUnsavedChanges = false;
                RequestMessage?.Invoke("モデル反映が完了しました。", "完了", MessageBoxImage.Information);
                return true;
            }
            catch (OperationCanceledException)
            {
                // An OperationCanceledException thrown during the apply is reported as a
                // cancellation, not as an error.
                RequestMessage?.Invoke("モデル反映をキャンセルしました。", "キャンセル", MessageBoxImage.Information);
                return false;
            }
            catch (Exception ex)
            {
                RequestMessage?.Invoke($"モデル反映中にエラーが発生しました：{ex.Message}", "エラー", MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// ウィンドウを閉じようとした時の処理です。
        /// 未反映の変更がある場合は ViewModel 側で確認ダイアログと反映を行います。
        /// </summary>
        /// <returns>true: クローズをキャンセルする、false: クローズを許可する</returns>
        public bool HandleWindowClosing()
        {
            // No unsaved changes: the window closes at once.
            if (!HasUnsavedChanges) return false;

            // A declined prompt or a missing handler closes the window without applying.
            var applyResult = RequestCloseConfirmation?.Invoke() ?? false;
            if (!applyResult) return false;

            // The close is cancelled only when the apply fails, so the user stays in the window
            // with the changes still there.
            return !ApplyToModelButtonClick();
        }


        #endregion

        #region 生成時処理

        /// <summary>
        /// Frequency の変更を全データに波及させる。
        /// </summary>
        private void OnFrequencyChanged()
        {
            // The new frequency is saved first, then the impedance lookup is rebuilt for it and
            // pushed to the terminal parts before any system is recalculated.
            _parameterRepository.UpdateFrequency(_selectedFrequency);

            // Entries with an invalid frequency or material throw from here and leave the
            // SelectedFrequency setter, because nothing here catches them.
            BuildCableSpecDictionary(CableSpecifications);
            TerminalPartProvider.RefreshImpedanceFromDict(BusDuctDict);

            var trDefinitions = TrDefinitionProvider.GetTrDefinitions();
            var tpList = TerminalPartProvider.GetStartTerminalPartsOnly(trDefinitions);

            foreach (var columnId in DynamicColumnNames)
            {
                // Only columns that have a start terminal part are refreshed, because
                // ResolveDetailBuilder throws for a column without one.
                var matchingTP = tpList.Any(p => p.ElementId == columnId);
                if (matchingTP)
                {
                    RefreshSystemRows(columnId);

                }
            }
            // Footers, warning flags and the selected column's detail table are refreshed after
            // all systems, since they read the new caches.
            LoadFooterRows();
            UpdateOverLimitFlags();
            UpdateDetailTableForSelectedColumn();
            RefreshView();
        }

        private void LoadSettings()
        {
            try
            { // ViewModelが参照するIni設定ファイルの読込
                // Ini settings first, then the JSON spec data; an exception at any step skips the
                // rest. For example, an invalid material stops the loading before the cable label
                // map is read.
                var iniLoader = new VoltageDropSettingsIniLoader();
                _settings = iniLoader.LoadIniFile();

                // データベース ローディング
                var jsonLoader = new BusductCableSpecJsonLoader();
                var cableSpecData = jsonLoader.LoadBusductCableSpec();
                CableSpecifications = cableSpecData.CableSpecifications;

                SplitCableLabels(CableSpecifications);
                BuildCableSpecDictionary(CableSpecifications);
                SplitCableRapping(cableSpecData.SizeToLabelMap);
                SplitCableWireRapping(cableSpecData.WiringCableType);
            }
            catch (Exception ex)
            {
                // Errors are shown and not rethrown, so the view model is still created without
                // the data that failed.
                ShowLoadSettingsError(ex);
            }
        }

        // Apart from LoadSettings, so that the view model opens where WPF is not loaded.
        private static void ShowLoadSettingsError(Exception ex) =>
            MessageBox.Show($"データ読み込み中にエラーが発生しました：\n{ex.Message}", "例外エラー", MessageBoxButton.OK, MessageBoxImage.Error);

        public void Initialize()
        {
            // Order matters: DynamicColumnNames comes from ParentGroups, so the groups must exist
            // before the detail caches are built; the bottom-most TR keys must be found before the
            // markers are applied; and the availability overlay and limit flags read the new
            // caches.
            LoadMainRows();
            UpdateParentGroupsAndHeaders();
            BuildInitialDetailRows();
            UpdateTrElevationInfo();
            ApplyTrMarkersToMainRows();
            UpdatePjAvailabilityOverlay();
            UpdateOverLimitFlags();
        }

        private void LoadMainRows()
        {
            // The rows are replaced with new objects, so the edge flags of the selected column
            // have to be set again on them.
            MainRows.Clear();
            var rows = SystemDiagramBuilder.BuildMainRows();
            foreach (var row in rows)
            {
                MainRows.Add(row);
            }
            if (TryGetSelectedColumnKey(out var selectedColumnKey))
            {
                UpdateSelectedColumnEdges(selectedColumnKey);
            }
        }

        public void LoadFooterRows()
        {
            FooterRows.Clear();
            var builder = SystemDiagramBuilder;
            var loadModels = LoadModels;
            var mainRows = MainRows;
            // The builder takes a plain List, so the observable rows are copied before the footers
            // are built from LoadModels.
            var mainRowList = new List<SystemDiagramRowModel>(mainRows.Count);
            foreach (var row in mainRows) mainRowList.Add(row);
            var footerRows = builder.BuildFooterRows(loadModels, mainRowList);
            foreach (var footer in footerRows)
            {
                FooterRows.Add(footer);
            }
        }

        /// <summary>
        /// For each column, the loads get their route lengths and terminal parts first, and then
        /// one detail cache is built per column that has a start terminal part with a TR.
        /// </summary>
        public void BuildInitialDetailRows()
        {
            var trDefinitions = TrDefinitionProvider.GetTrDefinitions();
            var terminalParts = TerminalPartProvider.GetStartTerminalPartsOnly(trDefinitions);

            foreach (var systemId in DynamicColumnNames)
            {
                var terminalPart = terminalParts.FirstOrDefault(p => p.ElementId == systemId);
                var tr = terminalPart?.TrDefinition;
                if (terminalPart == null || tr == null) continue;

                BuildAndCacheNonDisplayRows(systemId, terminalPart, tr);
            }

            BuildAndCacheDisplayRows(terminalParts);

            LoadFooterRows();
        }

        private void BuildAndCacheNonDisplayRows(ElementId systemId, TerminalPartModel terminalPart, TrDefinition tr)
        {
            var builder = new DetailTableBuilder(tr, terminalPart);
            var relevantRows = new List<SystemDiagramRowModel>();
            // Takes the rows marked for this system and the feed-in rows that have no load.
            relevantRows.AddRange(MainRows.Where(row =>
                row.MarkColumnElementId == systemId ||
                (row.Load == null && row.IsFeedInRow)));
            var rows = new List<VoltageDropRowModel>();

            foreach (var diagramRow in relevantRows)
            {
                var detailRowModel = diagramRow.IsTrRow ? new VoltageDropRowModel() : builder.BuildRowFromMain(diagramRow);
                rows.Add(detailRowModel);
            }
            // Route lengths and terminal-part assignments are recomputed once for each system
            // column this method is called for.
            AssignRouteLengthsToLoads();
            LoadProvider.ReassignTerminalPartsToLoads();
            while (rows.Count < MainRows.Count)
            {
                rows.Add(new VoltageDropRowModel());
            }
        }

        private void BuildAndCacheDisplayRows(List<TerminalPartModel> terminalParts)
        {
            // DetailTable is sized to the non-footer main rows before any cache is built, so
            // PatchDetailTable has slots to copy into.
            AdjustDetailRowCountToMatchMain();

            foreach (var columnId in DynamicColumnNames)
            {
                var terminalPart = terminalParts.FirstOrDefault(p => p.ElementId == columnId);
                var tr = terminalPart?.TrDefinition;
                if (tr == null || terminalPart == null) continue;

                var builder = new DetailTableBuilder(tr, terminalPart);
                var rows = new List<VoltageDropRowModel>();

                // Each cached list has one entry per main row: an empty row for TR rows and
                // unrelated rows, and an editable row for rows marked for this column (IsFeedInBox
                // false) or showing its feed-in box (IsFeedInBox true).
                foreach (var diagramRow in MainRows)
                {
                    if (diagramRow.IsTrRow)
                    {
                        rows.Add(new VoltageDropRowModel());
                    }
                    else if (diagramRow.MarkColumnElementId == columnId)
                    {
                        var detailRowModel = builder.BuildRowFromMain(diagramRow);
                        detailRowModel.CanEditColumn = true;
                        detailRowModel.IsFeedInBox = false;
                        rows.Add(detailRowModel);
                    }
                    else
                    {
                        if (diagramRow.Cells.TryGetValue(columnId.ToString(), out var cell) && cell.IsFeedInBoxVisible)
                        {
                            var detailRowModel = builder.BuildRowFromMain(diagramRow);
                            detailRowModel.CanEditColumn = true;
                            detailRowModel.IsFeedInBox = true;
                            rows.Add(detailRowModel);
                        }
                        else
                        {
                            rows.Add(new VoltageDropRowModel());
                        }
                    }
                }

                // Load currents are refreshed before the totals, since the current totals read the
                // loads of the main rows.
                LoadProvider.RecalculateAllLoadCurrents();
                VoltageDropRowModel.CalculateMarkedLengthTotal(rows);
                VoltageDropRowModel.CalculateLoadCurrentTotal(rows, MainRows, columnId);
                VoltageDropRowModel.CalculateBusLoadCurrent(rows);
                VoltageDropRowModel.CalculateAllVoltageDropValues(rows);
                // The rate the evaluator returns for the list is copied to every row in it.
                var dropRate = VoltageDropEvaluator.ApplyAllowableVoltageDropRate(rows, _settings.AllowableVoltageDropRate);
                foreach (var r in rows) r.AllowableVoltageDropRate = dropRate;

                // The flags are rechecked after each column's cache is stored, so columns not
                // built yet count as not over the limit until their turn.
                CacheProvider.SetCache(columnId, rows);
                UpdateOverLimitFlags();
            }
        }

        private void UpdateParentGroupsAndHeaders()
        {
            UpdateParentGroups();
            // Fills ColumnWidths and HeaderTexts from the freshly rebuilt groups.
            _overlayHeaderService.BuildOverlayHeaders(ColumnWidths, HeaderTexts, ParentGroups);
        }

        /// <summary>
        /// TG-GR のヘッダーとTR行に印をつける
        /// </summary>
        private void ApplyTrMarkersToMainRows()
        {
            var builder = SystemDiagramBuilder;
            var mainRows = MainRows;
            var groupList = new List<ParentColumnGroup>(ParentGroups.Count);
            foreach (var g in ParentGroups) groupList.Add(g);
            // The groups are copied to a List for the builder; the markers depend on the display
            // mode and on BottomMostTrGroupKeys, which must already be current.
            builder.ApplyTrMarkers(mainRows, groupList, CurrentDisplayMode, BottomMostTrGroupKeys);
        }

        /// <summary>
        /// TG-GR の最下層グループキーを更新する
        /// </summary>
        private void UpdateTrElevationInfo()
        {
            // Replaces the set each time, so a key from an earlier layout never survives a
            // rebuild.
            BottomMostTrGroupKeys = SystemDiagramBuilder.FindBottomMostTrGroupKeys();
        }

        // 詳細行の数をフッター以外のメイン行の数に合わせる
        public void AdjustDetailRowCountToMatchMain()
        {
            // For example, 10 main rows with 2 footer rows give 8 detail rows; missing rows are
            // added as blanks and extra rows are removed from the end.
            var nonFooterCount = MainRows.Count(r => !r.IsFooterRow);
            while (DetailTable.Count < nonFooterCount)
                DetailTable.Add(new VoltageDropRowModel());
            while (DetailTable.Count > nonFooterCount)
                DetailTable.RemoveAt(DetailTable.Count - 1);
        }

        private List<LoadMarkState> BackupLoadMarks()
        {
            var savedMarks = new List<LoadMarkState>();
            // Stores the row index and the marked column of each marked row, and skips rows with
            // no mark.
            savedMarks.AddRange(
                MainRows.Select((row, idx) => new LoadMarkState
                {
                    RowIndex = idx,
                    ColumnName = row.MarkColumnElementId
                }).Where(m => m.ColumnName != null));
            return savedMarks;
        }

        private void RestoreLoadMarks(List<LoadMarkState> savedMarks)
        {
            foreach (var mark in savedMarks)
            {
                // The marks are restored by row index, which works because RebuildAll does not
                // rebuild MainRows; indices past the end and columns the row no longer has are
                // skipped.
                if (mark.RowIndex >= MainRows.Count) continue;
                var row = MainRows[mark.RowIndex];
                // The other cells of the row are not cleared here, so a restored mark is added on
                // top of whatever marks the row already shows.
                if (row.Cells.TryGetValue(mark.ColumnName.ToString(), out var cell))
                {
                    row.MarkColumnElementId = mark.ColumnName;
                    cell.IsMarkVisible = true;
                }
            }
        }

        // すべて再構成し、負荷のマークを復元する
        public void RebuildAllWithMarkRestore()
        {
            // RebuildAll ends by clearing the selection, so the marks are restored on rows that no
            // selected system will rebuild until a column is picked again.
            var savedMarks = BackupLoadMarks();
            RebuildAll();
            RestoreLoadMarks(savedMarks);
        }

        // すべて再構成（CurrentDisplayMode が変わったり、列ヘッダーの構成が再構成されたりしたとき）
        public void RebuildAll()
        {
            // Both header sets are rebuilt from the same groups, the TR markers are applied again,
            // and the selection is cleared, which empties DetailTable.
            UpdateParentGroupsAndHeaders();
            UpdateTrElevationInfo();
            ApplyTrMarkersToMainRows();
            RebuildOverlayHeaders();
            ClearSelectedColumn();
        }


        // 表示モードに応じて列グループを再構築する
        private void UpdateParentGroups()
        {
            ParentGroups.Clear();
            // SpanTree and SameTrLinked give no groups, so in those modes there are no system
            // columns and no column can be selected.
            List<ParentColumnGroup> parentGroups = CurrentDisplayMode switch
            {
                DisplayMode.TR => SystemDiagramBuilder.BuildTrGroups(),
                DisplayMode.EPS => SystemDiagramBuilder.BuildEpsGroups(LoadModels),
                _ => []
            };
            foreach (var g in parentGroups)
            {
                ParentGroups.Add(g);
            }
            OnPropertyChanged(nameof(ParentGroups));
        }

        private void RebuildOverlayHeaders()
        {
            _overlayHeaderService.BuildOverlayHeaders(ParentHeaderColumnWidths, ParentHeaderTexts, ParentGroups);
        }


        /// <summary>
        /// セルがクリックされたとき、PBの接続を切り替え、マークを表示・解除する
        /// </summary>
        public void ToggleLoadMarkAt(int rowIndex, ElementId columnName)
        {
            // Clicks outside the rows, on TR rows, on cells the row does not have, or on rows with
            // neither a load nor an original load do nothing.
            if (rowIndex < 0 || rowIndex >= MainRows.Count) return;

            var row = MainRows[rowIndex];
            if (row.IsTrRow) return;

            if (!row.Cells.TryGetValue(columnName.ToString(), out var targetCell)) return;
            // A row that was unassigned still has its original load, so it can be connected again.
            var pb = row.Load ?? row.OriginalLoad;
            if (pb == null) return;
            if (targetCell.IsMarkVisible)
            {
                RemovePbConnection(pb, row, targetCell);
            }
            else
            {
                ApplyPbConnection(pb, columnName, row, targetCell);
            }
        }

        /// <summary>
        ///　セルのマークを外し、PBの接続を解除する
        /// </summary>
        private void RemovePbConnection(LoadModel pb, SystemDiagramRowModel row, SystemDiagramCellModel targetCell)
        {
            // Clears the mark, the row's column and both mappings for the PB, then rebuilds only
            // the system the PB was connected to.
            targetCell.IsMarkVisible = false;
            var previousColumnName = row.MarkColumnElementId;
            row.MarkColumnElementId = null;
            PbPjMappingService.RemoveMappingByPb(pb.ElementId);
            PbPjMappingService.RemoveSystemMapping(pb.ElementId);
            HasUnsavedChanges = true;

            // If the row had no marked column, there is no system to recalculate.
            if (previousColumnName != null)
            {
                RefreshSystemDisplay(previousColumnName, MainRows.IndexOf(row));
            }
        }

        /// <summary>
        /// ユーザが選択したPBのセルにマークを付ける
        /// </summary>
        private void ApplyPbConnection(LoadModel pb, ElementId columnName, SystemDiagramRowModel row, SystemDiagramCellModel targetCell)
        {
            // If the validator rejects the connection, nothing changes and no unsaved change is
            // recorded.
            if (!PbConnectionValidator.TryApplyPbConnection(pb, columnName)) return;
            HasUnsavedChanges = true;
            // A row shows at most one mark, so all its cells are cleared before the chosen one is
            // set.
            foreach (var cell in row.Cells.Values) cell.IsMarkVisible = false;
            targetCell.IsMarkVisible = true;

            var previousColumnName = row.MarkColumnElementId;
            row.MarkColumnElementId = columnName;
            // Brings the original load back when the row's load had been cleared, so the new
            // system's rows include it.
            row.Load ??= row.OriginalLoad;
            RefreshSystemDisplay(columnName, MainRows.IndexOf(row));
            // When the PB moves between systems, the old system is rebuilt too, so its currents
            // and drops no longer count the load.
            if (previousColumnName != null && previousColumnName != columnName)
            {
                RefreshSystemDisplay(previousColumnName, MainRows.IndexOf(row));
            }
            var assignedPb = row.Load;
            // Only a PB without a rating (NaN) gets one picked from its load current and the
            // system's bus spec; an existing rating is kept.
            if (assignedPb != null && double.IsNaN(assignedPb.PbCapacityAf))
            {
                var systemSpec = PbConnectionValidator.GetSystemBusSpec(columnName);
                var rating = PbTypeApplyService.SelectRating(assignedPb.LoadCurrent, systemSpec);
                assignedPb.SetPbCapacityAf(rating);
            }
        }

        /// <summary>
        ///  Systemのキャッシュを初期化する
        /// </summary>
        private void InitializeSystemBuilderCache()
        {
            var trDefinitions = TrDefinitionProvider.GetTrDefinitions();
            var terminalParts = TerminalPartProvider.GetStartTerminalPartsOnly(trDefinitions);
            // Builds the cache again from scratch, with one builder for each start terminal part
            // that has a TR; other parts get none.
            _builderBySystem.Clear();
            foreach (var x in terminalParts)
            {
                if (x.TrDefinition != null)
                    _builderBySystem[x.ElementId] = new DetailTableBuilder(x.TrDefinition, x);
            }
        }

        private IDetailTableBuilder ResolveDetailBuilder(ElementId systemId)
        {
            // A cache hit returns the stored builder. On a miss the whole cache is rebuilt, the
            // terminal part is looked up again, and the builder is stored, or the method throws
            // when the part or its TR is missing.
            if (_builderBySystem.TryGetValue(systemId, out var builder)) return builder;

            // キャッシュが古ければ1回だけ初期化して再試行
            InitializeSystemBuilderCache();

            var trDefinitions = TrDefinitionProvider.GetTrDefinitions();
            var tp = TerminalPartProvider.GetStartTerminalPartsOnly(trDefinitions)
                .FirstOrDefault(p => p.ElementId == systemId);

            if (tp?.TrDefinition == null)
                throw new InvalidOperationException($"DetailBuilder を生成できません（systemId={systemId}）。");

            builder = new DetailTableBuilder(tp.TrDefinition, tp);
            _builderBySystem[systemId] = builder;
            return builder;
        }

        /// <summary>
        /// PBを宣言して接続が行われたとき、他の系統詳細テーブルの容量負荷電流を再計算する
        /// </summary>
        private void RefreshSystemDisplay(ElementId systemId, int changedRowIndex)
        {
            // The builders, terminal-part assignments and route lengths are refreshed before the
            // rows are rebuilt, so the new connection is part of the calculation.
            InitializeSystemBuilderCache();
            LoadProvider.ReassignTerminalPartsToLoads();
            AssignRouteLengthsToLoads();

            RefreshSystemRows(systemId);

            // TryGetSelectedColumnKey is checked first so that SelectedColumnIndex - 4 is a valid
            // index. Only the visible table is patched, starting at the changed row, and an index
            // of -1 becomes 0, which patches from the top.
            if (TryGetSelectedColumnKey(out _) && DynamicColumnNames[SelectedColumnIndex - 4] == systemId)
            {
                PatchDetailTable(systemId, changedRowIndex);
            }
            LoadFooterRows();
            UpdatePjAvailabilityOverlay();
            UpdateOverLimitFlags();
        }

        private void RefreshSystemRows(ElementId systemId)
        {
            // Build, recalculate and store: the cache then holds the system's full list of rows.
            var rows = BuildSystemRows(systemId);
            RecalculateSystemRows(rows, systemId);
            SaveSystemRowsCache(systemId, rows);
        }

        private List<VoltageDropRowModel> BuildSystemRows(ElementId systemId)
        {
            var builder = ResolveDetailBuilder(systemId);
            // Same row rules as BuildAndCacheDisplayRows, so the result lines up index by index
            // with MainRows.
            var rows = new List<VoltageDropRowModel>(MainRows.Count);

            foreach (var diagramRow in MainRows)
            {
                if (diagramRow.IsTrRow)
                {
                    rows.Add(new VoltageDropRowModel());
                    continue;
                }

                // A row marked for this system comes first; a row that is also showing this
                // system's feed-in box is still built as a marked row.
                if (diagramRow.MarkColumnElementId == systemId)
                {
                    var detailRowModel = builder.BuildRowFromMain(diagramRow);
                    detailRowModel.CanEditColumn = true;
                    detailRowModel.IsFeedInBox = false;
                    rows.Add(detailRowModel);
                    continue;
                }

                // Cells are keyed by the system's ElementId string, the same key used in the grid
                // and everywhere else in this class.
                if (diagramRow.Cells.TryGetValue(systemId.ToString(), out var cellModel) && cellModel.IsFeedInBoxVisible)
                {
                    var detailRowModel = builder.BuildRowFromMain(diagramRow);
                    detailRowModel.CanEditColumn = true;
                    detailRowModel.IsFeedInBox = true;
                    rows.Add(detailRowModel);
                }
                else
                {
                    rows.Add(new VoltageDropRowModel());
                }
            }

            return rows;
        }

        private void RecalculateSystemRows(List<VoltageDropRowModel> rows, ElementId systemId)
        {
            // The marked lengths come before the load currents and the current totals, and the
            // voltage drops need the bus load current, so these steps cannot be reordered.
            VoltageDropRowModel.CalculateMarkedLengthTotal(rows);
            LoadProvider.RecalculateAllLoadCurrents();
            VoltageDropRowModel.CalculateLoadCurrentTotal(rows, MainRows, systemId);
            VoltageDropRowModel.CalculateBusLoadCurrent(rows);
            VoltageDropRowModel.CalculateAllVoltageDropValues(rows);

            // 検討許容値（許容式１系）の格納
            var drop = VoltageDropEvaluator.ApplyAllowableVoltageDropRate(rows, _settings.AllowableVoltageDropRate);
            // The rate from the evaluator is written to every row, including the empty ones.
            foreach (var r in rows) r.AllowableVoltageDropRate = drop;
        }

        private void SaveSystemRowsCache(ElementId systemId, List<VoltageDropRowModel> rows)
        {
            CacheProvider.SetCache(systemId, rows);
        }

        private void PatchDetailTable(ElementId systemId, int changedRowIndex)
        {
            // A system without a cache leaves DetailTable unchanged.
            if (!CacheProvider.DetailTableCache.TryGetValue(systemId, out var cached)) return;

            // Copies up to the shorter of the two lists; if MainRows holds footer rows, the cache
            // is longer than DetailTable and its last entries are not shown.
            for (int i = Math.Max(0, changedRowIndex); i < DetailTable.Count && i < cached.Count; i++)
            {
                DetailTable[i] = cached[i];
            }
        }

        /// <summary>
        /// 選択中の系統の情報で、列詳細コレクションを再生成する
        /// </summary>
        public void UpdateDetailTableForSelectedColumn()
        {
            // With nothing selected, every detail row is replaced by an empty row from the current
            // builder, and the caches are left as they are.
            if (SelectedColumnIndex < 4 || SelectedColumnIndex >= 4 + DynamicColumnNames.Count)
            {
                for (int i = 0; i < DetailTable.Count; i++)
                    DetailTable[i] = DetailTableBuilder.BuildEmptyRow();
                return;
            }

            var selectedColumn = DynamicColumnNames[SelectedColumnIndex - 4];

            UpdateSizeListForSelectedColumn(selectedColumn);
            // The size lists and AF ratings are narrowed to the system's bus spec first, then its
            // rows are rebuilt from current data and copied over the whole table.
            DetailTableBuilder = ResolveDetailBuilder(selectedColumn);
            RefreshSystemRows(selectedColumn);
            PatchDetailTable(selectedColumn, 0);
            LoadFooterRows();
        }

        /// <summary>
        /// 系統が選択された時、幹線サイズ、AF定格値にspecに従ったサイズ一覧を動的にアップデートする
        /// </summary>
        private void UpdateSizeListForSelectedColumn(ElementId selectedColumn)
        {
            // A column with no start terminal part keeps the size lists and ratings it had before.
            var tpList = TerminalPartProvider.GetStartTerminalPartsOnly(TrDefinitionProvider.GetTrDefinitions());
            var matchingTP = tpList.FirstOrDefault(p => p.ElementId == selectedColumn);
            if (matchingTP != null)
            {
                UpdateSizeListForSpec(matchingTP.BusSpec);
                UpdateAfRatingsForSpec(matchingTP.BusSpec);
            }
        }

        /// <summary>DetailTable や MainRows の部分変更を View に通知する。</summary>
        public void RefreshView()
        {
            // Makes the views read both collections again, for changes inside rows that collection
            // events do not report.
            ViewRefreshHelper.SafeRefresh(System.Windows.Data.CollectionViewSource.GetDefaultView(DetailTable));
            ViewRefreshHelper.SafeRefresh(System.Windows.Data.CollectionViewSource.GetDefaultView(MainRows));
        }

        /// <summary>
        ///  系統選択をすべて解除する
        /// </summary>
        public void ClearSelectedColumn()
        {
            // Goes through the setter, which also rebuilds DetailTable, so the table is emptied.
            SelectedColumnIndex = -1;
            UpdateDetailTableForSelectedColumn();
        }

        private string GetSelectedSystemName(ElementId selectedColumn)
        {
            var trDefinitions = TrDefinitionProvider.GetTrDefinitions();
            var tpList = TerminalPartProvider.GetStartTerminalPartsOnly(trDefinitions);
            var matchingTP = tpList.FirstOrDefault(p => p.ElementId == selectedColumn);
            // Falls back to an empty name when the column has no start terminal part or a blank
            // system number.
            if (!string.IsNullOrWhiteSpace(matchingTP?.SystemNumber))
                return matchingTP.SystemNumber;
            return string.Empty;
        }

        #endregion

        #region 計算・生成メソッド
        /// <summary>
        /// 幹線仕様の一覧と、仕様ごとの単相・三相サイズ一覧を構築する。
        /// </summary>
        public void SplitCableLabels(List<CableSpecification> specs)
        {
            // All five collections are replaced with new instances, so bindings to the old ones no
            // longer get updates; UpdateSizeListForSpec raises change notifications for the two
            // optimize lists.
            BusductSpecList = [];
            SinglePhaseSizesBySpec = [];
            ThreePhaseSizesBySpec = [];
            OptimizeSinglePhaseBusSizeList = [];
            OptimizeThreePhaseBusSizeList = [];

            foreach (var spec in specs ?? Enumerable.Empty<CableSpecification>())
            {
                if (string.IsNullOrWhiteSpace(spec?.BusductSpec)) continue;
                if (string.IsNullOrWhiteSpace(spec.BusductSize)) continue;
                // The spec and size lists use 50 Hz rows only, whatever the selected frequency,
                // and they are not rebuilt when the frequency changes. Invalid frequencies or
                // materials throw here.
                if (GetRequiredFrequency(spec) != 50) continue;
                if (!IsAlMaterial(spec)) continue;

                if (!BusductSpecList.Contains(spec.BusductSpec))
                    BusductSpecList.Add(spec.BusductSpec);

                // Phases other than "1" and "3" still add their spec to BusductSpecList but add no
                // sizes.
                if (spec.Phase == "1")
                {
                    if (!SinglePhaseSizesBySpec.TryGetValue(spec.BusductSpec, out var list))
                    {
                        list = [];
                        SinglePhaseSizesBySpec[spec.BusductSpec] = list;
                    }

                    if (!list.Contains(spec.BusductSize))
                        list.Add(spec.BusductSize);
                }
                else if (spec.Phase == "3")
                {
                    if (!ThreePhaseSizesBySpec.TryGetValue(spec.BusductSpec, out var list))
                    {
                        list = [];
                        ThreePhaseSizesBySpec[spec.BusductSpec] = list;
                    }

                    if (!list.Contains(spec.BusductSize))
                        list.Add(spec.BusductSize);
                }
            }

            // Sorted by the first number in each size, so "250" comes before "1200"; a size with
            // no digits, or one too long for int, gets int.MaxValue and goes last, and ties keep
            // their order.
            foreach (var key in SinglePhaseSizesBySpec.Keys.ToList())
                SinglePhaseSizesBySpec[key] = [.. SinglePhaseSizesBySpec[key].OrderBy(s => int.TryParse(Regex.Match(s, @"\d+").Value, out var n) ? n : int.MaxValue)];

            foreach (var key in ThreePhaseSizesBySpec.Keys.ToList())
                ThreePhaseSizesBySpec[key] = [.. ThreePhaseSizesBySpec[key].OrderBy(s => int.TryParse(Regex.Match(s, @"\d+").Value, out var n) ? n : int.MaxValue)];

            // Fills the optimize lists for the first spec in the file until a system is selected.
            if (BusductSpecList.Count > 0)
                UpdateSizeListForSpec(BusductSpecList[0]);
        }

        public void UpdateSizeListForSpec(string busSpec)
        {
            if (string.IsNullOrEmpty(busSpec)) return;
            // Both sides go through BusSpecHelper.Normalize, so the match uses the spec text as
            // written in BusductSpecList after normalizing.
            var normalizedSpec = BusSpecHelper.Normalize(busSpec);
            var matchedKey = BusductSpecList
                .FirstOrDefault(key => BusSpecHelper.Normalize(key) == normalizedSpec);
            // A spec not found in the list leaves both optimize lists unchanged.
            if (string.IsNullOrEmpty(matchedKey)) return;

            // A spec with no sizes for a phase gets an empty list, so the optimizer has no sizes
            // for that phase.
            if (SinglePhaseSizesBySpec.TryGetValue(matchedKey, out var single))
                OptimizeSinglePhaseBusSizeList = [.. single];
            else
                OptimizeSinglePhaseBusSizeList = [];

            if (ThreePhaseSizesBySpec.TryGetValue(matchedKey, out var three))
                OptimizeThreePhaseBusSizeList = [.. three];
            else
                OptimizeThreePhaseBusSizeList = [];

            // New list instances are assigned, so these notifications are what make bindings
            // switch to them.
            OnPropertyChanged(nameof(OptimizeSinglePhaseBusSizeList));
            OnPropertyChanged(nameof(OptimizeThreePhaseBusSizeList));
        }

        /// <summary>
        /// 配線ケーブル情報を追加
        /// </summary>
        public void SplitCableRapping(List<SizeToLabelMapEntry> labelMapping)
        {
            // Adds to the existing CableSizeList without clearing it, and passes each label's
            // impedance to the terminal-part provider.
            foreach (var entry in labelMapping)
            {
                // A repeated (size, count) pair appears twice in CableSizeList, while CableDict
                // keeps the last one.
                CableSizeList.Add(entry);
                // 辞書へ登録(size × count)
                // - Size:サイズ
                CableDict[(entry.Size, entry.Count)] = entry;
                // インピーダンス辞書をセット
                TerminalPartProvider.SetCableSpec(entry.Label, entry.Resistance, entry.Reactance);
            }
        }

        /// <summary>
        /// 配線方式とケーブルの関係を辞書で格納する
        /// </summary>
        public void SplitCableWireRapping(List<WiringCableType> labelMapping)
        {
            foreach (var entry in labelMapping)
            {
                // Entries with no wiring or no cable type are skipped.
                if (entry.Wiring == null || entry.CableType == null) continue;
                // WiringList gets each cable type once, while the list for a wiring gets the type
                // every time its pair appears.
                if (!WiringList.Contains(entry.CableType))
                    WiringList.Add(entry.CableType);

                if (WiringCableDict.TryGetValue(entry.Wiring, out var cableList))
                {
                    cableList.Add(entry.CableType);
                }
                else
                {
                    WiringCableDict[entry.Wiring] = [entry.CableType];
                }

                TerminalPartProvider.SetCableAndWire(entry.Wiring, entry.CableType);
            }
        }

        public void ApplyPowerFactorToAllRows(double value)
        {
            // Rows without a terminal part are still told the power factor changed.
            foreach (var row in DetailTable)
            {
                row.TerminalPart?.SetPowerFactor(value);
                row.NotifyPowerFactorChanged();
            }
        }

        internal void NotifyVoltageChangedForSameTr(VoltageDropRowModel editedRow)
        {
            foreach (var row in DetailTable)
            {
                // Compares by reference, so only rows that share the same TR instance are
                // refreshed, not rows with equal values.
                if (ReferenceEquals(row.Tr, editedRow.Tr))
                {
                    row.NotifyVoltageChanged();
                }
            }
        }

        /// <summary>
        /// Without a handler attached, the request is ignored.
        /// </summary>
        public void RaiseRequestCancelEditing() => RequestCancelEditing?.Invoke(this, EventArgs.Empty);

        public void StartEditingAt(int columnIndex)
        {
            // Stores the column of the cell being edited; ClearEditingColumn sets it back to -1.
            EditingColumnIndex = columnIndex;
        }

        public void ClearEditingColumn()
        {
            EditingColumnIndex = -1;
        }

        public void BuildCableSpecDictionary(List<CableSpecification> specs)
        {
            // Cleared first, so entries for the other frequency do not remain after a switch.
            BusDuctDict.Clear();
            // Reads the frequency already stored, so the setter must store it before
            // OnFrequencyChanged calls this method.
            var freq = SelectedFrequency;
            foreach (var spec in specs ?? Enumerable.Empty<CableSpecification>())
            {
                if (string.IsNullOrWhiteSpace(spec.Phase)) continue;
                if (string.IsNullOrWhiteSpace(spec.BusductSpec)) continue;
                if (string.IsNullOrWhiteSpace(spec.BusductSize)) continue;
                // Rows for the other frequency are skipped, and Cu rows are skipped as well;
                // invalid frequency or material values throw before any check that follows.
                if (GetRequiredFrequency(spec) != freq) continue;
                if (!IsAlMaterial(spec)) continue;

                // When two spec rows give the same key, the later one wins in the lookup, and the
                // provider is called for both.
                var key = $"{spec.Phase}{spec.BusductSpec}{spec.BusductSize}";
                BusDuctDict[key] = (spec.Resistance, spec.Reactance);
                // TerminalPart に辞書から ImpedanceR/ImpedanceX を即時セット（TP単位で確実に更新）
                TerminalPartProvider.SetBusductSpec(key, spec.Resistance, spec.Reactance);
            }
        }

        private static int GetRequiredFrequency(CableSpecification spec)
        {
            // Only 50 and 60 pass; anything else, including an unset 0, throws with the spec's
            // phase, spec and size in the message.
            return spec.Frequency is 50 or 60
                ? spec.Frequency
                : throw new InvalidOperationException($"BusductCableSpec の Frequency が未指定または不正です。50 または 60 を指定してください。値: {spec.Frequency}. {FormatCableSpecForError(spec)}");
        }

        private static bool IsAlMaterial(CableSpecification spec)
        {
            // A blank material throws; "Al" returns true and "Cu" returns false, ignoring case and
            // surrounding spaces; any other value throws.
            if (string.IsNullOrWhiteSpace(spec.Material))
                throw new InvalidOperationException($"BusductCableSpec の Material が未指定です。{FormatCableSpecForError(spec)}");

            var material = spec.Material.Trim();
            if (string.Equals(material, "Al", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(material, "Cu", StringComparison.OrdinalIgnoreCase)) return false;

            throw new InvalidOperationException($"BusductCableSpec の Material は Al または Cu を指定してください。値: {spec.Material}. {FormatCableSpecForError(spec)}");
        }

        private static string FormatCableSpecForError(CableSpecification spec)
        {
            // Blank fields are shown as 未設定 so that the error still names the row.
            var phase = string.IsNullOrWhiteSpace(spec.Phase) ? "未設定" : spec.Phase;
            var busductSpec = string.IsNullOrWhiteSpace(spec.BusductSpec) ? "未設定" : spec.BusductSpec;
            var busductSize = string.IsNullOrWhiteSpace(spec.BusductSize) ? "未設定" : spec.BusductSize;
            return $"Phase: {phase}, BusductSpec: {busductSpec}, BusductSize: {busductSize}";
        }

        /// <summary>
        /// 各負荷にケーブル長をセット
        /// </summary>
        private void AssignRouteLengthsToLoads()
        {
            var trDefinitions = TrDefinitionProvider.GetTrDefinitions();
            var terminalParts = TerminalPartProvider.GetStartTerminalPartsOnly(trDefinitions);
            var systemComponentMap = LengthCalculatorService.BuildSystemComponentMap(terminalParts);

            // The PB-PJ mapping is built from components only on the first call for this view
            // model; later calls rely on the mapping service keeping it up to date through
            // removals and connections.
            if (!_pbPjMappingInitialized)
            {
                PbPjMappingBuilder.BuildFromComponents(systemComponentMap, terminalParts);
                _pbPjMappingInitialized = true;
            }

            var allComponents = new List<ComponentModel>();
            allComponents.AddRange(systemComponentMap.SelectMany(kv => kv.Value));
            // The joiner cache is rebuilt on every call from all components of all systems.
            PluginJoinerProvider.BuildCacheFromComponents(allComponents);

            // Lengths are written to the loads in LoadModels, so that list must be current when
            // this runs.
            LengthCalculatorService.CalculateAllSystemRouteLengths(systemComponentMap, LoadModels);
        }

        /// <summary>
        /// 負荷情報の編集結果をメインモデルに反映し、全関連データを再構築する。
        /// </summary>
        public void ApplyLoadEdits(List<LoadModel> editedLoads, List<LoadModel> deletedLoads)
        {
            HasUnsavedChanges = true;

            // Deleted loads lose their mappings before the new list is built, so they do not
            // remain in any system.
            foreach (var deleted in deletedLoads)
            {
                PbPjMappingService.RemoveMappingByPb(deleted.ElementId);
                PbPjMappingService.RemoveSystemMapping(deleted.ElementId);
            }

            // Replaces the previous list, so the next model apply gets the deletions of this edit.
            DeletedLoads = deletedLoads;

            var updatedLoads = new List<LoadModel>();
            // An edited load whose ElementId matches a deleted load is dropped.
            updatedLoads.AddRange(editedLoads.Where(load =>
                !deletedLoads.Any(d => d.ElementId == load.ElementId)));
            LoadModels = updatedLoads;
            LoadProvider.SetLoadDefinitions(updatedLoads);

            // The rows are rebuilt from the new load list, and then RebuildAll clears the
            // selection, so DetailTable is emptied until a system is picked again.
            LoadMainRows();
            LoadFooterRows();

            AdjustDetailRowCountToMatchMain();
            RebuildAll();
            UpdatePjAvailabilityOverlay();
            LoadProvider.RecalculateAllLoadCurrents();
            UpdateOverLimitFlags();
        }

        /// <summary>
        /// 選択列のキーを取得する。選択列が有効な場合のみ true を返す。
        /// </summary>
        private bool TryGetSelectedColumnKey(out string selectedColumnKey)
        {
            selectedColumnKey = string.Empty;
            // For example, index 5 gives DynamicColumnNames[1]; indices below 4 or past the last
            // system return false with an empty key.
            if (SelectedColumnIndex < 4 || SelectedColumnIndex >= 4 + DynamicColumnNames.Count)
                return false;
            var selectedColumnName = DynamicColumnNames[SelectedColumnIndex - 4];
            selectedColumnKey = selectedColumnName.ToString();
            return true;
        }

        /// <summary>
        /// 選択列のセルだけに上下端フラグを付与する（選択解除時は呼ばない）。
        /// </summary>
        private void UpdateSelectedColumnEdges(string selectedColumnName)
        {
            // 全行の選択列セルの上下端フラグを一旦 OFF にする。
            foreach (var row in MainRows)
            {
                // The flags are cleared on every row that has the cell, footer rows included,
                // before the new ends are set.
                if (!row.Cells.TryGetValue(selectedColumnName, out var cell)) continue;
                cell.SetTopEdge(false);
                cell.SetBottomEdge(false);
            }

            var levels = new List<(SystemDiagramRowModel Row, SystemDiagramCellModel Cell)>();
            levels.AddRange(MainRows
                .Where(r => !r.IsFooterRow)
                .Select(r =>
                {
                    r.Cells.TryGetValue(selectedColumnName, out var c);
                    return (Row: r, Cell: c);
                })
                .Where(t => t.Cell != null)
                .Select(t => (t.Row, t.Cell!)));

            // The top flag goes on the first non-footer row that has the cell and the bottom flag
            // on the last; with a single such row, that cell gets both.
            if (levels.Count == 0) return;

            var absoluteTop = levels.First().Cell;
            var absoluteBottom = levels.Last().Cell;

            absoluteTop.SetTopEdge(true);
            absoluteBottom.SetBottomEdge(true);
        }

        /// <summary>
        /// 各行の階レベルから、系統ごとに Pj を設けられない階を判定し、
        /// 該当するセルに SystemDiagramCellModel の Pj 不可フラグを立てる。
        /// </summary>
        private void UpdatePjAvailabilityOverlay()
        {
            var candidateRows = new List<SystemDiagramRowModel>();
            // Only load rows with a floor are checked; TR, feed-in and footer rows are never
            // changed here.
            candidateRows.AddRange(MainRows.Where(r => !r.IsFooterRow && !r.IsTrRow && !r.IsFeedInRow));
            var floorElevations = new HashSet<double>();
            // Each distinct floor elevation is collected once and passed to the service, which
            // returns the unavailable elevations for each system.
            foreach (var e in candidateRows.Select(r => r.Floor?.Elevation).Where(e => e != null).Select(e => e!.Value))
            {
                floorElevations.Add(e);
            }
            var unavailableBySystem = PjAvailabilityService.GetUnavailableFloorsBySystem(floorElevations);

            foreach (var row in candidateRows)
            {
                var elevation = row.Floor?.Elevation;
                // A row without a floor, or a cell missing for a system, keeps the flag it had
                // before.
                if (elevation == null) continue;

                foreach (var systemId in DynamicColumnNames)
                {
                    if (!row.Cells.TryGetValue(systemId.ToString(), out var cell)) continue;

                    // The elevation must be exactly equal, as a double, to one in the system's
                    // set; a system not in the result is treated as available.
                    var isUnavailable = unavailableBySystem.TryGetValue(systemId, out var floors)
                                        && floors.Contains(elevation.Value);

                    cell.SetPjUnavailable(isUnavailable);
                }
            }
        }

        /// <summary>
        /// 最大負荷電流超過チェックを行い、SystemDiagramCellModelの警告フラグを更新する。
        /// 各系統の詳細テーブルを参照し、最大負荷電流式１系が最大負荷電流(供給設備容量)より大きい場合に警告を付ける。
        /// </summary>
        public void UpdateOverLimitFlags()
        {
            foreach (var row in MainRows)
            {
                // Each row is reset unless it has a marked column, a load and a cached table for
                // that column.
                if (row.IsTrRow || row.IsFeedInRow || row.IsFooterRow)
                {
                    row.SetLoadOverMax(false);
                    continue;
                }

                var colId = row.MarkColumnElementId;
                var load = row.Load;
                if (colId == null || load == null)
                {
                    row.SetLoadOverMax(false);
                    continue;
                }

                if (!CacheProvider.DetailTableCache.TryGetValue(colId, out var detailRows))
                {
                    row.SetLoadOverMax(false);
                    continue;
                }

                // Finds the detail row for the load by reference, or else by ElementId, and takes
                // the first one found.
                var detailRow = detailRows.FirstOrDefault(r => r.Load != null && (ReferenceEquals(r.Load, row.Load) || (r.Load?.ElementId != null && r.Load.ElementId == row.Load?.ElementId)));
                var isOver = detailRow?.IsLoadCurrentOverLimit ?? false;
                row.SetLoadOverMax(isOver);
            }
        }

        #endregion

        #region INotifyパターン

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The caller's member name is used when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region その他
        // 负荷情報ボタン押下コマンド
        private void OpenLoadEditDialog() => RequestLoadEditDialog?.Invoke(LoadModels);

        // 「反映」ボタン押下コマンド
        private void ExecuteApplyToModel() => ApplyToModelButtonClick();
        #endregion

        /// <summary>モデル反映を実行済みか。実行済みの場合は Close を許可する。</summary>
        public bool HasAppliedToModelOnce { get; private set; }

        /// <summary>未反映の変更があるか。ユーザー操作で設定。Close 時に確認に使用。</summary>
        public bool HasUnsavedChanges { get; private set; }

        /// <summary>View 側でダイアログを出すため、メッセージ用イベント。引数: メッセージ, タイトル, 画像種別</summary>
        public event Action<string, string, MessageBoxImage>? RequestMessage;

        /// <summary>列の再描画を要求（ApplyToModel 後の「反映しました」OK 時）。</summary>
        public event Action? RequestRebuildColumns;

        /// <summary>編集中の行を閉じる要求。View が Validation エラー行を Cancel するために用いる。</summary>
        public event EventHandler? RequestCancelEditing;
        /// <summary>
        /// Only TR and EPS build column groups in UpdateParentGroups; any other value leaves the
        /// grid without system columns.
        /// </summary>
        public enum DisplayMode
        {
            TR,
            EPS,
            SpanTree,
            SameTrLinked
        }
    }
}
