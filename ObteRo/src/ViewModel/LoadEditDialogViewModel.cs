/*
 * Backs a WPF dialog for editing electrical loads. Each LoadModel is wrapped in a
 * LoadModelWrapper, and edits stay on the wrapper until GetEditedLoadModels writes them back into
 * the models. The constructor sorts the wrappers once, numbers them per floor name through
 * NextSeq, and wires the commands. Adding rows, importing, and floor changes on new rows then
 * re-sort the shared SortedLoadList. File pickers, duplicate prompts and message boxes are reached
 * only through the Request events, and the caller reads the edited and deleted models once the
 * dialog has closed.
 */
using Autodesk.Revit.UI;
using ObteRo.Commands;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Models.VoltageDropCalculation.Import;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.View.VoltageDropCalculation;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace ObteRo.ViewModel
{
    /// <summary>
    /// View model holding the editable rows, the per-floor creation counter and the models removed
    /// during the session.
    /// </summary>
    public class LoadEditDialogViewModel : INotifyPropertyChanged
    {
        private readonly ILoadDefinitionProvider _loadProvider;
        private readonly IFloorService _floorService;
        private readonly ILoadCsvReader _loadCsvReader;
        private readonly ILoadCsvWriter _loadCsvWriter;
        /// <summary>
        /// Per floor name, the last creation number NextSeq handed out; floors that share a name
        /// share one counter.
        /// </summary>
        private readonly Dictionary<string, int> _floorSequence = new();

        private LoadModelWrapper _selectedLoad;

        public ObservableCollection<LoadModelWrapper> SortedLoadList { get; }

        /// <summary>
        /// Models of rows removed by DeleteLoad, kept so the caller can still get them through
        /// GetDeletedLoadModels after the dialog closes.
        /// </summary>
        private readonly List<LoadModel> _deletedLoadModels = new();

        /// <summary>フォーム上でOKが押された行の選択を返す</summary>
        public ICommand OkCommand { get; }

        /// <summary>フォーム上でキャンセルボタンを押下された際の反応選択を返す</summary>
        public ICommand CancelCommand { get; }

        /// <summary>「新規追加」ボタンのコマンド</summary>
        public ICommand AddLoadCommand { get; }

        /// <summary>「削除」ボタンのコマンド</summary>
        public ICommand DeleteLoadCommand { get; }

        /// <summary>「インポート」ボタンのコマンド</summary>
        public ICommand ImportLoadCommand { get; }

        /// <summary> 「エクスポート」ボタンのコマンド</summary>
        public ICommand ExportLoadCommand { get; }

        /// <summary> 現在選択中もしくは追加したLoadModelWrapperクラスを返す</summary>
        public LoadModelWrapper SelectedLoad
        {
            get => _selectedLoad;
            set
            {
                if (_selectedLoad != value)
                {
                    _selectedLoad = value;
                    OnPropertyChanged(nameof(SelectedLoad));
                    // IsRowSelected is computed from SelectedLoad, so it has to be announced here
                    // as well or anything bound to it would not update.
                    OnPropertyChanged(nameof(IsRowSelected));
                }
            }
        }

        /// <summary>行選択中をBool値で返す。IDataTriggerで参照して各ボタン有効化に利用。</summary>
        public bool IsRowSelected => SelectedLoad != null;

        /// <summary> フロア名候補リストを返す</summary>
        public List<FloorModel> FloorOptions { get; }

        /// <summary>負荷容量の単位リストを返す。ドロップダウンメニュー用</summary>
        public List<LoadModel.PowerCapacityType> CapacityUnitOptions { get; }

        private string _validationErrorMessage;
        public string ValidationErrorMessage
        {
            get => _validationErrorMessage;
            set
            {
                // Equal text raises no notification; Validate relies on this by clearing the
                // message before setting it.
                if (_validationErrorMessage == value) return;
                _validationErrorMessage = value;
                OnPropertyChanged(nameof(ValidationErrorMessage));
            }
        }

        // WindowはView側に残し、MessageBox/ファイルダイアログはイベントで逆引きする。
        internal event Func<string> RequestOpenCsvFile;
        /// <summary>
        /// RequestOpenCsvFile and this event return a path, or null or blank for a cancel; with no
        /// handler the result is null and the caller returns without doing anything, and with
        /// several handlers only the last one's return value is used.
        /// </summary>
        internal event Func<string> RequestSaveCsvFile;
        /// <summary>
        /// The handler decides what to do with an imported name that already exists; with no
        /// handler AskDuplicateResolution falls back to Skip.
        /// </summary>
        internal event Func<string, DuplicateResolution> RequestDuplicateResolution;
        /// <summary>
        /// Arguments are the message text, the caption and the icon.
        /// </summary>
        internal event Action<string, string, MessageBoxImage> RequestNotify;

        public LoadEditDialogViewModel(
            List<LoadModel> loads,
            ILoadDefinitionProvider loadDefinitionProvider,
            IFloorService floorService,
            ILoadCsvReader loadCsvReader,
            ILoadCsvWriter loadCsvWriter)
        {
            _loadProvider = loadDefinitionProvider;
            _floorService = floorService;
            _loadCsvReader = loadCsvReader;
            _loadCsvWriter = loadCsvWriter;
            // The floor list is fetched once here; AddLoad's default floor and the import name
            // lookup both use this snapshot.
            FloorOptions = _floorService.GetAllFloors();
            CapacityUnitOptions = new List<LoadModel.PowerCapacityType>
            {
                LoadModel.PowerCapacityType.Watt,
                LoadModel.PowerCapacityType.VoltAmpare
            };

            // --- 初期ソート（標高順）---
            var sorted = loads
                .Select(load => new LoadModelWrapper(load, wrapper =>
                {
                    // 表示ソートのみ。SetFloorOrderKey には触れない（作成順を保持したいため）
                    SortLoadList();
                }) { IsNew = false })
                .Select((w, i) => new { Wrapper = w, Index = i })
                .OrderByDescending(x => x.Wrapper.Floor?.Elevation ?? 0)             // ① 階標高 降順
                .ThenBy(x => x.Wrapper.Model.ElementId.Value < 0 ? 1 : 0)           // ② 未作成（ID==-1）を下段に寄せる
                .ThenByDescending(x => x.Wrapper.ConnectorElevation)                // ③ コネクタ標高 降順
                .ThenBy(x => x.Wrapper.LoadName)                                    // ④ 負荷名
                .Select(x => x.Wrapper);

            // The query above runs only here, while the collection is built; SortedLoadList is
            // still null then, so the SortLoadList call each wrapper makes when its constructor
            // sets the floor returns at once. The initializer then sets IsNew to false, so later
            // floor edits on loaded rows do not re-sort. In this first order a row with no floor
            // counts as elevation 0, and rows with a negative ElementId value go below others of
            // the same floor elevation.
            SortedLoadList = new ObservableCollection<LoadModelWrapper>(sorted);

            // Keys are handed out in the display order just built, so creation order on each floor
            // starts out equal to that order.
            InitializeFloorOrderKeys();

            // --- コマンド初期化 ---
            OkCommand = new RelayCommand(() => { if (Validate()) { foreach (var w in SortedLoadList) w.CorrectEmptyName(); CloseWindow(true); } });
            // OK closes with true only when Validate passes, after blank names are filled in;
            // Cancel closes with false, and the wrappers' edits reach the models only if the
            // caller later calls GetEditedLoadModels.
            CancelCommand = new RelayCommand(() => CloseWindow(false));
            AddLoadCommand = new RelayCommand(AddLoad);
            // Delete can execute only while a row is selected.
            DeleteLoadCommand = new RelayCommand(DeleteLoad, () => IsRowSelected);
            ImportLoadCommand = new RelayCommand(ImportLoadData);
            ExportLoadCommand = new RelayCommand(ExportLoadData);
        }

        private void InitializeFloorOrderKeys()
        {
            // Clearing makes every floor's numbering restart at 1 on each call.
            _floorSequence.Clear();

            // Example: for rows A on 1F, B on 2F and C on 1F in that order, A gets 1, B gets 1 and
            // C gets 2; rows with no floor are skipped and keep the int default key 0.
            foreach (var w in SortedLoadList)
            {
                if (w.Floor == null)
                {
                    continue;
                }

                w.SetFloorOrderKey(NextSeq(w.Floor));
            }
        }

        // ---------------------------------------------------------------------
        // バリデート処理
        // SortedLoadList（表示中の ViewModel 群）を対象に検証する。
        // ---------------------------------------------------------------------
        private bool Validate()
        {
            // Every row is checked and every problem collected, so one message lists them all
            // instead of stopping at the first.
            List<string> errors = new List<string>();

            foreach (var w in SortedLoadList)
            {
                if (w.Floor == null)
                {
                    errors.Add($"{w.LoadName} のフロアが未設定です。フロアを設定してください。");
                }

                // NaN, zero and negative values fail, since IsCapacityValid is Capacity > 0, and
                // the wrapper stores a missing capacity as NaN.
                if (!w.IsCapacityValid)
                {
                    errors.Add($"{w.LoadName} の負荷容量が不正です。0 より大きい値を入力してください。");
                }

                // Compares with the enum's zero value, so a unit that was never set is reported.
                if (w.CapacityUnit == default)
                {
                    errors.Add($"{w.LoadName} の負荷容量単位が未設定です。kW または kVA を選択してください。");
                }

                // The accepted range is greater than 0 and at most 100; NaN fails both tests.
                if (!w.IsDemandFactorValid)
                {
                    errors.Add($"{w.LoadName} の需要率が不正です。0〜100 の範囲で入力してください。");
                }
            }

            if (errors.Any())
            {
                // Setting null first forces a change notification even when the new text equals
                // the old, since the setter ignores equal values; a second failed OK with the same
                // errors still raises PropertyChanged.
                ValidationErrorMessage = null;
                ValidationErrorMessage = string.Join("\n", errors);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Re-sorts in place by floor elevation descending, then rows with a negative ElementId
        /// value last, then creation key, then connector elevation descending, then name. Here a
        /// row without a floor counts as double.MaxValue and moves to the top. Example: two rows on
        /// the same floor and in the same ElementId group with keys 1 and 2 keep that order
        /// whatever their connector elevations.
        /// </summary>
        public void SortLoadList()
        {
            // Returns for calls made while the constructor is still building the collection.
            if (SortedLoadList == null) return;

            // The order is computed into a separate list first because clearing SortedLoadList
            // would empty the sequence being enumerated.
            var tempList = new List<LoadModelWrapper>();

            tempList.AddRange(SortedLoadList
                .OrderByDescending(x => x.Floor?.Elevation ?? double.MaxValue)
                .ThenBy(x => x.Model.ElementId.Value < 0 ? 1 : 0)
                .ThenBy(x => x.FloorOrderKey)
                .ThenByDescending(x => x.ConnectorElevation)
                .ThenBy(x => x.LoadName));

            // Clearing and re-adding keeps the same collection instance the view binds to, at the
            // cost of a reset notification plus one add notification per row.
            SortedLoadList.Clear();
            foreach (var item in tempList)
                SortedLoadList.Add(item);
        }

        /// <summary> ウィンドウを閉じる処理 </summary>
        /// <param name="result">OKボタン/Cancelボタンを押した場合の挙動</param>
        private void CloseWindow(bool result)
        {
            // Acts on the first open LoadEditDialog only; setting DialogResult works only for a
            // window shown with ShowDialog.
            foreach (Window w in System.Windows.Application.Current.Windows)
            {
                if (w is LoadEditDialog dialog)
                {
                    dialog.DialogResult = result;
                    dialog.Close();
                    break;
                }
            }
        }

        /// <summary>
        /// ロード設定用ダイヤログで新規追加ボタンを押下した時に新規行を追加する処理
        /// </summary>
        private void AddLoad()
        {
            // The new row takes the selected row's floor, otherwise the lowest-elevation floor,
            // and no floor when the floor list is empty.
            var emptyModel = _loadProvider.CreateEmptyLoadModel();

            // デフォルト階の設定
            var defaultFloor = SelectedLoad?.Floor ?? FloorOptions?.OrderBy(f => f.Elevation).FirstOrDefault();

            // Wrapperの作成
            var newWrapper = new LoadModelWrapper(emptyModel, wrapper =>
            {
                // Runs only while the row's IsNew is true, which stays so for rows made here, so
                // later floor edits on this row re-sort the list; setting Floor in the initializer
                // below also calls it before the row is in the list.
                SortLoadList();
            })
            {
                Floor = defaultFloor
            };

            // Example: if 2F has already issued 1 and 2, this row gets 3 and so sorts after the
            // earlier 2F rows of its ElementId group.
            if (defaultFloor != null)
                // 作成順インデックスはここで一度だけ設定する（ソートでは変更しない）
                newWrapper.SetFloorOrderKey(NextSeq(defaultFloor));
            else
                // フロア未設定の場合は 0 を設定する
                newWrapper.SetFloorOrderKey(0);

            // リストに即追加
            SortedLoadList.Add(newWrapper);
            SortLoadList();
            // The new row becomes the selection, so the next added row takes its floor by default.
            SelectedLoad = newWrapper;
        }

        /// <summary>
        /// ロード設定用ダイヤログで削除ボタンを押下した時に現在設定している行を削除する処理
        /// </summary>
        private void DeleteLoad()
        {
            if (SelectedLoad != null)
            {
                // The model is recorded, not the wrapper, so edits made to this row before
                // deletion are never applied to it.
                _deletedLoadModels.Add(SelectedLoad.Model);
                SortedLoadList.Remove(SelectedLoad);
                SelectedLoad = null;
            }
        }

        /// <summary>
        /// ロード設定用ダイヤログでインポートボタンを押下した時に、入力ファイル（CSV）を読み込み、数値系統のみ書き込む処理。
        /// CSVの読み込みはReader、ファイルダイアログはWindow側に逆引きで委譲している。
        /// </summary>
        private void ImportLoadData()
        {
            // 1. 入力ファイル選択（Window の FileOpen を逆引き）
            var filePath = RequestOpenCsvFile?.Invoke();
            // Null or blank means the user cancelled or no handler is attached.
            if (string.IsNullOrWhiteSpace(filePath)) return; // キャンセル

            // 2. CSV読み取り（失敗時はメモリ上の状態は一切変更されていない）
            IReadOnlyList<LoadImportRecord> records;
            // Reading happens before any row changes, so a read failure leaves the list exactly as
            // it was.
            try
            {
                records = _loadCsvReader.Read(filePath);
            }
            catch (Exception ex)
            {
                RequestNotify?.Invoke("CSV の読み込みに失敗しました。\n" + ex.Message, "インポート", MessageBoxImage.Error);
                return;
            }

            if (records.Count == 0)
            {
                RequestNotify?.Invoke("取り込むレコードがありませんでした。", "インポート", MessageBoxImage.Information);
                return;
            }

            // 3. 既存データで索引構築
            var existing = new HashSet<string>(SortedLoadList.Select(x => x.LoadName), StringComparer.OrdinalIgnoreCase);
            int added = 0, updated = 0, skipped = 0;
            var missingFloors = new List<string>();
            // The existing set holds only names present before the import and is never extended.
            // The used-names set grows with each name added or overwritten, so suffixed names
            // avoid both old names and names added earlier in this import. Both sets compare names
            // ignoring case.
            var usedNames = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);

            // Floors are keyed by normalized name; when two floors normalize to the same key, the
            // first in FloorOptions wins.
            var floorMap = FloorOptions.GroupBy(f => FloorKey(f.FloorName)).ToDictionary(g => g.Key, g => g.First());

            foreach (var record in records)
            {
                // 4. 負荷名一致判定
                var floor = ResolveFloor(record, floorMap, missingFloors, ref skipped);
                // A record whose floor name matched nothing is dropped here, already counted as
                // skipped by ResolveFloor; a record with no floor name continues with a null
                // floor.
                if (floor == null && !string.IsNullOrEmpty(record.FloorName)) continue;
                // The match ignores case, so "Pump" in the file matches an existing "PUMP".
                if (existing.Contains(record.LoadName))
                {
                    // 5. 重複解決（Window 側でダイアログ表示して結果を逆引き）
                    var resolution = AskDuplicateResolution(record.LoadName);
                    // Results other than Skip, Overwrite and AddWithSuffix change nothing and are
                    // not counted.
                    if (resolution == DuplicateResolution.Skip)
                    {
                        skipped++;
                    }
                    else if (resolution == DuplicateResolution.Overwrite)
                    {
                        // 上書き：フロア/容量/単位/需用率のみ書き込む。
                        var target = SortedLoadList.First(x => string.Equals(x.LoadName, record.LoadName, StringComparison.OrdinalIgnoreCase));
                        // Overwrite uses the first row with the matching name and replaces its
                        // floor, with null when the record has no floor name. Missing numbers
                        // become NaN, so Validate rejects them until corrected. The row's name and
                        // the model's other data are kept.
                        target.Floor = floor;
                        target.Capacity = record.Capacity ?? double.NaN;
                        target.DemandFactor = record.DemandFactor ?? double.NaN;
                        target.CapacityUnit = record.CapacityUnit;
                        updated++;
                        usedNames.Add(target.LoadName);
                    }
                    else if (resolution == DuplicateResolution.AddWithSuffix)
                    {
                        // Example: with "Pump" and "Pump(1)" already used, the new row is named
                        // "Pump(2)".
                        var newName = GenerateUniqueName(record.LoadName, usedNames);
                        AddNewRow(newName, floor, record);
                        usedNames.Add(newName);
                        added++;
                    }
                }
                else
                {
                    // 6. 未一致 → 通常の新規追加
                    AddNewRow(record.LoadName, floor, record);
                    usedNames.Add(record.LoadName);
                    added++;
                }
            }

            // 7. 再整列＋レポート
            SortLoadList();

            // The single sort after the loop places the rows AddNewRow appended at the end of the
            // list.
            var report = $"インポート完了\n  追加: {added}件\n  上書き: {updated}件\n  追加無し: {skipped}件";
            if (missingFloors.Count > 0)
            {
                // Example: with 13 unresolved floors, the first 10 are listed and the remaining 3
                // are given only as a count.
                report += "\n\n未解決のフロア（スキップ）:\n - " + string.Join("\n - ", missingFloors.Take(10)) +
                          (missingFloors.Count > 10 ? $"\n  …ほか {missingFloors.Count - 10} 件" : "");
            }
            RequestNotify?.Invoke(report, "インポート", MessageBoxImage.Information);
        }

        /// <summary>
        /// Both the dialog's floors and imported floor names pass through here, so keys match
        /// regardless of character width, spacing or case; for example "１ｆ " and "1F" both give
        /// "1F".
        /// </summary>
        private string FloorKey(string floorName)
        {
            // 1. 全角英数記号 -> 半角 / ローマ数字 -> アスキー文字
            string normalized = floorName.Normalize(NormalizationForm.FormKC);

            // 2. 半角・全角スペース（U+3000）の除去
            normalized = System.Text.RegularExpressions.Regex.Replace(
                normalized,
                @"\s|\u3000",
                string.Empty);

            // 3. Ordinal比較しやすくするため大文字化
            return normalized.ToUpperInvariant();
        }

        /// <summary>
        /// floorMapから階名のマッチングを行い、ヒットすれば階情報を返す。
        /// </summary>
        /// <returns></returns>
        private FloorModel ResolveFloor(
            LoadImportRecord record, Dictionary<string, FloorModel> floorMap, List<string> missingFloors, ref int skipped)
        {
            // An empty floor name is not an error: null comes back without a skip being counted.
            if (string.IsNullOrEmpty(record.FloorName)) return null;
            if (!floorMap.TryGetValue(FloorKey(record.FloorName), out var floor))
            {
                missingFloors.Add($"{record.LoadName}（フロア: {record.FloorName}）");
                // Unmatched names are listed for the report and counted as skipped here, so the
                // caller must not count them again.
                skipped++;
                return null;
            }
            return floor;
        }

        /// <summary>ロード名の重複判定</summary>
        private DuplicateResolution AskDuplicateResolution(string loadName)
            => RequestDuplicateResolution?.Invoke(loadName) ?? DuplicateResolution.Skip;

        /// <summary>ロードモデルを新規行に追加する</summary>
        /// <param name="loadName"></param>
        /// <param name="floor"></param>
        /// <param name="record"></param>
        private void AddNewRow(string loadName, FloorModel floor, LoadImportRecord record)
        {
            var emptyModel = _loadProvider.CreateEmptyLoadModel();
            // Setting Floor in the initializer runs the re-sort callback while the row is not yet
            // in the list; its final place comes from the sort at the end of ImportLoadData.
            var wrapper = new LoadModelWrapper(emptyModel, onFloorChanged: w => SortLoadList())
            {
                Floor = floor,
                LoadName = loadName,
            };
            // Rows without a floor get key 0, as in AddLoad.
            wrapper.SetFloorOrderKey(floor == null ? 0 : NextSeq(floor));
            wrapper.Capacity = record.Capacity ?? double.NaN;
            wrapper.DemandFactor = record.DemandFactor ?? double.NaN;
            wrapper.CapacityUnit = record.CapacityUnit;
            SortedLoadList.Add(wrapper);
        }

        /// <summary>
        /// 生成したロード名が重複した場合の再登録用名称を作成
        /// </summary>
        /// <param name="baseName"></param>
        /// <param name="usedNames"></param>
        /// <returns></returns>
        private static string GenerateUniqueName(string baseName, HashSet<string> usedNames)
        {
            // Returns the base name when it is free; otherwise it tries "(1)", "(2)" and so on in
            // order, and the caller adds the result to the used-names set so the next duplicate
            // gets the next number.
            if (!usedNames.Contains(baseName)) return baseName;
            int i = 1;
            while (true)
            {
                var candidate = $"{baseName}({i})";
                if (!usedNames.Contains(candidate)) return candidate;
                i++;
            }
        }

        /// <summary>ダイヤログ上の元データをCSVにエクスポートする</summary>
        private void ExportLoadData()
        {
            var path = RequestSaveCsvFile?.Invoke();
            // Null or blank means the user cancelled or no handler is attached.
            if (string.IsNullOrWhiteSpace(path)) return;

            try
            {
                // Records are built inside the try, so a failure while building or while writing
                // is reported in a message instead of thrown.
                var records = CreateExportRecords();
                _loadCsvWriter.Write(path, records);
                RequestNotify?.Invoke("エクスポート完了\n\n出力先：" + path, "エクスポート", MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                RequestNotify?.Invoke("CSVの出力に失敗しました。\n" + ex.Message, "エクスポート", MessageBoxImage.Error);
            }
        }

        // CSVレコードの生成
        private IEnumerable<Models.VoltageDropCalculation.Export.LoadExportRecord> CreateExportRecords()
        {
            // Rows are exported in current display order with their edited values, including NaN;
            // the floor name is null for rows without a floor.
            return SortedLoadList.Select(wrapper
                => new Models.VoltageDropCalculation.Export.LoadExportRecord(
                    wrapper.LoadName, wrapper.Floor?.FloorName, wrapper.Capacity, wrapper.CapacityUnit, wrapper.DemandFactor));
        }

        /// <summary>
        /// Returns the internal list itself, not a copy.
        /// </summary>
        public List<LoadModel> GetDeletedLoadModels() => _deletedLoadModels;
        public List<LoadModel> GetEditedLoadModels()
        {
            var resultMdl = new List<LoadModel>();
            foreach (var wrapper in SortedLoadList)
            {
                // Each call writes every row's current values into its model and returns those
                // same model instances in display order; deleted rows are not included.
                var updatedMdl = wrapper.ApplyToModel();
                resultMdl.Add(updatedMdl);
            }

            return resultMdl;
        }

        /// <summary>
        /// Example: the first call for "2F" stores and returns 1, and the next returns 2. Only
        /// InitializeFloorOrderKeys resets the counters, and deleting a row does not give its
        /// number back.
        /// </summary>
        private int NextSeq(FloorModel floor)
        {
            var name = floor.FloorName; // 階名で同値管理（同名は同一グループ扱い）
            if (_floorSequence.TryGetValue(name, out var cur))
            {
                cur++;
                _floorSequence[name] = cur;
                return cur;
            }
            _floorSequence[name] = 1;
            return 1;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Holds one row's editable copy of a LoadModel's values; they stay here until ApplyToModel
    /// writes them back, so a cancelled dialog leaves the model unchanged.
    /// </summary>
    public class LoadModelWrapper : INotifyPropertyChanged
    {
        public LoadModel Model { get; }
        public bool IsNew { get; set; }

        /// <summary>
        /// Called on floor changes only while IsNew is true; the dialog view model passes a
        /// callback that re-sorts its list.
        /// </summary>
        private readonly Action<LoadModelWrapper> _onFloorChanged;

        private FloorModel _floor;
        public FloorModel Floor
        {
            get => _floor;
            set
            {
                if (_floor != value)
                {
                    _floor = value;
                    OnPropertyChanged(nameof(Floor));
                    OnPropertyChanged(nameof(FloorName)); // Floor変更時にFloorNameも通知

                    // Loaded rows get IsNew set to false after construction, so only rows created
                    // in the dialog re-sort on floor edits.
                    if (IsNew)
                        _onFloorChanged(this);
                }
            }
        }

        public string FloorName => Floor?.FloorName ?? "";

        private string _loadName = string.Empty;
        public string LoadName
        {
            get => _loadName;
            set
            {
                if (_loadName != value)
                {
                    _loadName = value;
                    OnPropertyChanged(nameof(LoadName));
                }
            }
        }

        private double _capacity;
        public double Capacity
        {
            get => _capacity;
            set
            {
                // For NaN the != test is always true, so assigning NaN again still raises both
                // notifications.
                if (_capacity != value)
                {
                    _capacity = value;
                    OnPropertyChanged(nameof(Capacity));
                    // IsCapacityValid depends on Capacity, so it is announced together with it.
                    OnPropertyChanged(nameof(IsCapacityValid));
                }
            }
        }

        private LoadModel.PowerCapacityType _capacityUnit;
        public LoadModel.PowerCapacityType CapacityUnit
        {
            get => _capacityUnit;
            set
            {
                if (_capacityUnit != value)
                {
                    _capacityUnit = value;
                    OnPropertyChanged(nameof(CapacityUnit));
                }
            }
        }

        private double _demandFactor;
        public double DemandFactor
        {
            get => _demandFactor;
            set
            {
                if (_demandFactor != value)
                {
                    _demandFactor = value;
                    OnPropertyChanged(nameof(DemandFactor));
                }
            }
        }

        public double ConnectorElevation => Model.ConnectorElevation;
        public double? OriginalCapacityValue { get; private set; }
        public double? OriginalDemandFactorValue { get; private set; }
        private const string DefaultLoadName = "名称未設定";
        public int FloorOrderKey { get; private set; }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        public LoadModelWrapper(LoadModel model, Action<LoadModelWrapper> onFloorChanged)
        {
            Model = model;
            // IsNew is true during construction, so the Floor assignment below runs the callback
            // whenever the model has a floor; callers that want otherwise set IsNew afterwards.
            IsNew = true;
            _onFloorChanged = onFloorChanged;

            // 初期化
            Floor = Model.Floor;
            LoadName = Model.LoadName;
            // A missing capacity becomes NaN, which fails IsCapacityValid, so a value must be
            // entered before OK succeeds.
            Capacity = Model.Capacity ?? double.NaN;
            CapacityUnit = Model.PowerCapacity;
            DemandFactor = Model.DemandFactor;
        }

        /// <summary>負荷容量のバリデート</summary>
        public bool IsCapacityValid => Capacity > 0;

        public string CapacityErrorMessage => IsCapacityValid
            ? null
            : "負荷容量は 0 より大きい値で入力してください。";

        /// <summary>需要率のバリデート</summary>
        public bool IsDemandFactorValid =>
            DemandFactor > 0 && DemandFactor <= 100;

        public string DemandFactorErrorMessage => IsDemandFactorValid
            ? null
            : "需要率は 0〜100 の範囲で入力してください。";

        // --- 以下バリデート処理 --- //
        /// 元の負荷容量を保存（初回のみ）
        public void SaveOriginalCapacity()
        {
            // The ??= operator keeps the first saved value; later calls do nothing until
            // ResetOriginalCapacity sets it back to null.
            OriginalCapacityValue ??= Capacity; // nullなら初期化
        }

        /// 保存した元の負荷容量をクリア
        public void ResetOriginalCapacity() => OriginalCapacityValue = default;

        /// 元の需要率を保存（初回のみ）
        public void SaveOriginalDemandFactor()
        {
            // As with capacity, only the first save is kept until ResetOriginalDemandFactor clears
            // it.
            OriginalDemandFactorValue ??= DemandFactor; // nullなら初期化
        }

        /// 保存した元の需要率をクリア
        public void ResetOriginalDemandFactor() => OriginalDemandFactorValue = default;
        // --- 以上バリデート処理 --- //

        /// <summary>負荷名が未入力の場合、仮の名称を代入する。</summary>
        public void CorrectEmptyName()
        {
            // Names made only of whitespace count as empty too.
            if (string.IsNullOrWhiteSpace(LoadName))
            {
                LoadName = DefaultLoadName;
            }
        }

        /// <summary>
        /// Set only when a row is created or the keys are initialized; sorting never changes it.
        /// </summary>
        public void SetFloorOrderKey(int key) => FloorOrderKey = key;

        // 編集値をモデルへ反映
        internal LoadModel ApplyToModel()
        {
            // Writes all five edited values into the wrapped model in one call and returns that
            // same instance, not a copy.
            Model.UpdateEditableProperties(Floor, LoadName, Capacity, CapacityUnit, DemandFactor);
            return Model;
        }
    }
}
