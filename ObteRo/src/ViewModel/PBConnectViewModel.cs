/*
 * Keeps the breaker-connection panel state: manufacturer, type, AF capacity and the AT capacity
 * list offered for that AF. It copies each choice into a PBConnectProperty that PBConnectHandler
 * was built with. The selections depend on each other: changing the manufacturer or the type can
 * move the AF capacity to a value valid for that pair, and an AF change rebuilds ATCapaItems and
 * preselects its largest entry. Run then raises a Revit ExternalEvent so the handler does its work
 * later, in the Revit API context.
 */
using Autodesk.Revit.UI;
using ObteRo.DockablePanes;
using ObteRo.Services.EditRoute;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ObteRo.ViewModel
{
    public class PBConnectViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// AF capacities used for manufacturers other than Mitsubishi and types other than
        /// SS-T_PIS; the Mitsubishi lists add 63, and the SST lists stop at 400.
        /// </summary>
        private List<int> LstAFCapa { get; }
        private List<int> LstAFCapaMitsubishi { get; }
        private List<int> LstAFCapaSST { get; }
        private List<int> LstAFCapaSSTMitsubishi { get; }
        /// <summary>
        /// AT capacities keyed by manufacturer and AF. "共通" entries serve every manufacturer, while
        /// Terasaki entries exist only for AF 50, 100 and 400. The ("共通", 0) entry gives an empty
        /// list during construction, while AFCapa is still 0.
        /// </summary>
        private readonly Dictionary<(string manufacturer, int af), int[]> lstATCapa;
        // テラサキは特定のAF容量のみでしか存在しないので他のAF容量が選択された時にはテラサキを使用しない
        private readonly List<int> terasakiAF;
        private readonly ExternalEvent _externalEvent;
        private readonly PBConnectHandler _handler;
        private readonly PBConnectProperty _property;

        public PBConnectViewModel()
        {
            LstAFCapa =  [50, 60, 100, 125, 225, 250, 400, 600, 630];
            LstAFCapaMitsubishi = [50, 60, 63, 100, 125, 225, 250, 400, 600, 630];
            LstAFCapaSST = [50, 60, 100, 125, 225, 250, 400];
            LstAFCapaSSTMitsubishi = [50, 60, 63, 100, 125, 225, 250, 400];

            lstATCapa = new()
            {
                { ("共通", 0), [] },
                { ("共通", 50), [10, 15, 20, 30, 40, 50] },
                { (ManufacturerTerasaki, 50), [5, 10, 15, 20, 30, 40, 50] },
                { ("共通", 60), [60] },
                { ("共通", 63), [63] },
                { ("共通", 100), [50, 60, 75, 100] },
                { (ManufacturerTerasaki, 100), [15, 20, 30, 40, 50, 60, 75, 100] },
                { ("共通", 125), [125] },
                { ("共通", 225), [125, 150, 175, 200, 225] },
                { ("共通", 250), [250] },
                { ("共通", 400), [250, 300, 350, 400] },
                { (ManufacturerTerasaki, 400), [225, 250, 300, 350, 400] },
                { ("共通", 600), [500, 600] },
                { ("共通", 630), [630] },
            };

            terasakiAF = [50, 100, 400];

            // Must exist before the selection setters below run, because each of them writes into
            // it.
            _property = new();
            _isForward = true;

            ManufacturerItems = new ObservableCollection<string>
                    {
                        ManufacturerUnspecified,
                        ManufacturerMitsubishi,
                        ManufacturerTerasaki
                    };

            ATCapaItems = [];

            TypeItems = new()
            {
                new(){
                    Name    = "E-BD_PSE",
                    Display = "EBD用_省スペース(PSE)"
                },
                new(){
                    Name = "E-BD_PXE",
                    Display = "EBD用_内部操作(PXE)"
                },
                new(){
                    Name = "SS-T_PIS",
                    Display = "SST用_標準品(PIS)"
                },
            };

            // The manufacturer is set while SelectedType is still null, which is why its setter
            // checks SelectedType before touching AFCapa. With AFCapa still 0, both setters load
            // the empty ("共通", 0) AT list.
            SelectedManufacturer = ManufacturerItems.First().ToString();
            SelectedType = TypeItems.First();
            TextAFCapa = "対応AF : 50～630";
            // This goes through GetNearestUpperValue: with "指定なし" and E-BD_PSE, 100 stays 100,
            // which differs from 0, so ATCapaItems becomes [50, 60, 75, 100] and 100 is
            // preselected.
            AFCapa = 100;
            SettingATCapa(AFCapa);

            // The handler receives the same _property instance that the setters write to.
            _handler = new PBConnectHandler(_property);
            _externalEvent = ExternalEvent.Create(_handler);

            _property.ViewIsForward = true;
        }

        public ObservableCollection<string> ManufacturerItems { get; }
        private string? _selectedManufacturer;
        private const string ManufacturerUnspecified = "指定なし";
        private const string ManufacturerMitsubishi = "三菱";
        private const string ManufacturerTerasaki = "寺崎";
        public string SelectedManufacturer
        {
            get => _selectedManufacturer!;
            set
            {
                // Setting the same name again does nothing. Leaving Mitsubishi while AF is 63, a
                // value only the Mitsubishi lists hold, moves AF to 100.
                if (_selectedManufacturer == value) { return; }
                _selectedManufacturer = value;
                OnPropertyChanged();

                if (!SelectedManufacturer.Equals(ManufacturerMitsubishi) && AFCapa == 63 && SelectedType is not null)
                {
                    AFCapa = 100;
                }

                // Needed even when AF did not change, because the AFCapa setter rebuilds the AT
                // list only on a change. For example, switching to Terasaki at AF 50 swaps in the
                // Terasaki list [5, 10, ..., 50].
                SettingATCapa(AFCapa);

                _property.ViewManufacturer = SelectedManufacturer;
            }
        }

        private int _afCapa;

        public int AFCapa
        {
            get => _afCapa;
            set
            {
                // Each value this setter stores is first snapped to the list for the current
                // manufacturer and type. If the snapped value equals the current one, nothing is
                // raised and the AT list stays as it is, e.g. when 70 is entered while AF is
                // already 100.
                var nearest = GetNearestUpperValue(value);
                if (_afCapa != nearest)
                {
                    _afCapa = nearest;
                    OnPropertyChanged();
                    SettingATCapa(nearest);
                    _property.ViewAFCapa = AFCapa;
                }
            }
        }

        private string _textAFCapa = default!;
        public string TextAFCapa
        {
            get => _textAFCapa;
            set { _textAFCapa = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// AF容量の入力値を標準AF容量にあわせて切り上げする
        /// </summary>
        /// <param name="value">入力値</param>
        /// <returns>入力値に対応するAF容量値</returns>

        // メーカーと機種により対応するAF容量が異なるので、選択している条件によりリストを変える
        private int GetNearestUpperValue(int value)
        {

            // Picks one of four lists by Mitsubishi or not and SS-T_PIS or not, then returns the
            // first entry at or above value. For example, 70 gives 100, 61 with Mitsubishi gives
            // 63, and 0 gives 50. For 700 nothing matches, so FirstOrDefault yields 0 and the
            // largest entry is returned: 630, or 400 for SS-T_PIS. Requires both selections to be
            // set.
            List<int> searchingAFCap;
            if (SelectedManufacturer.Equals(ManufacturerMitsubishi))
            {
                if (!SelectedType.Name.Equals("SS-T_PIS"))
                {
                    searchingAFCap = [.. LstAFCapaMitsubishi.OrderBy(v => v)];
                }
                else
                {
                    searchingAFCap = [.. LstAFCapaSSTMitsubishi.OrderBy(v => v)];
                }
            }
            else
            {
                if (!SelectedType.Name.Equals("SS-T_PIS"))
                {
                    searchingAFCap = [.. LstAFCapa.OrderBy(v => v)];
                }
                else
                {
                    searchingAFCap = [.. LstAFCapaSST.OrderBy(v => v)];
                }
            }

            // searchingAFCapに基づいて入力値以上の最小の値を探す
            var nextAF = searchingAFCap.FirstOrDefault(v => v >= value);
            // 入力値より大きい値がないときは一番大きい値を返す
            return nextAF == 0 ? searchingAFCap.Last() : nextAF;
        }

        /// <summary>
        /// Terasaki gets its own list only for AF 50, 100 and 400, and at 400 only when the type is
        /// not SS-T_PIS. Every other case uses the "共通" list; for example, Terasaki at 400 with
        /// SS-T_PIS gives [250, 300, 350, 400].
        /// </summary>
        private void SettingATCapa(int value)
        {
            ATCapaItems.Clear();

            if (SelectedManufacturer.Equals(ManufacturerTerasaki) && terasakiAF.Contains(value))
            {
                if (value != 400 || (value == 400 && !SelectedType.Name.Equals("SS-T_PIS")))
                {
                    foreach (var item in lstATCapa[(ManufacturerTerasaki, value)])
                    {
                        ATCapaItems.Add(item);
                    }
                }
                else
                {
                    foreach (var item in lstATCapa[("共通", value)])
                    {
                        ATCapaItems.Add(item);
                    }
                }
            }
            else
            {
                foreach (var item in lstATCapa[("共通", value)])
                {
                    ATCapaItems.Add(item);
                }
            }
            // 該当AF容量で最大のAT容量をデフォルト選択にしておく
            SelectedATCapa = ATCapaItems.LastOrDefault();
        }

        // 機種別でのみ使われるコンボボックスではnullになっても機種の方で条件分岐するので問題ない
        public ObservableCollection<int> ATCapaItems { get; }

        private int? _selectedATCapa;

        public int? SelectedATCapa
        {
            get => _selectedATCapa;
            set
            {
                // Null is ignored, so the last choice stays both here and in _property. An empty
                // AT list sets 0 rather than null, because LastOrDefault returns 0 for int items.
                if (value is null)
                {
                    return;
                }
                _selectedATCapa = value;
                OnPropertyChanged();
                _property.ViewATCapa = SelectedATCapa!.Value;
            }
        }

        public ObservableCollection<ComboStringItem> TypeItems { get; }

        private ComboStringItem? _selectedType;

        public ComboStringItem SelectedType
        {
            get => _selectedType!;
            set
            {
                if (_selectedType == value) { return; }
                _selectedType = value;
                OnPropertyChanged();

                // SS-T_PIS supports AF only up to 400. A larger AF such as 600 is pulled down to
                // 400 through the AFCapa setter, which snaps it against the SST list.
                if (SelectedType.Name.Equals("SS-T_PIS"))
                {
                    TextAFCapa = "対応AF : 50～400";
                    // The null test keeps AFCapa untouched before a manufacturer exists, since
                    // GetNearestUpperValue calls Equals on it.
                    if (AFCapa > 400 && SelectedManufacturer != null)
                    {
                        AFCapa = 400; // SST選択時、AFが400を超える場合は400に制限
                    }
                }
                else
                {
                    TextAFCapa = "対応AF : 50～630";
                }

                // Rebuilt here as well because the Terasaki list at AF 400 depends on the type
                // even when AF stays the same.
                SettingATCapa(AFCapa);

                _property.ViewType = SelectedType.Name;
            }
        }

        private bool _isForward;

        /// <summary>
        /// There is no equality check, so every assignment notifies and updates
        /// _property.ViewIsForward.
        /// </summary>
        public bool IsForward
        {
            get => _isForward;
            set
            {
                _isForward = value;
                OnPropertyChanged();
                _property.ViewIsForward = value;
            }
        }

        private bool _isReverse;

        public bool IsReverse
        {
            get => _isReverse;
            // Only stores the value and notifies; unlike IsForward, nothing is written to
            // _property.
            set
            {
                _isReverse = value;
                OnPropertyChanged();
            }
        }

        public void Run(RoutePaneManager paneMgr)
        {
            ArgumentNullException.ThrowIfNull(paneMgr, nameof(paneMgr));

            // Does nothing while the pane is hidden. The pane manager is handed over before Raise
            // because the handler runs later, when Revit processes the event.
            if (!paneMgr.IsShown()) { return; }

            _handler.PaneMgr = paneMgr;
            _externalEvent.Raise();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Name is the key compared with "SS-T_PIS" and copied to _property.ViewType; Display holds
        /// the label text.
        /// </summary>
        public class ComboStringItem
        {
            public string Name { get; set; }
            public string Display { get; set; }
        }
    }
}
