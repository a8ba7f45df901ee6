/*
 * Holds the split length text and the single-or-continuous flag for the route split pane. Both are
 * loaded from a JSON settings store at construction, with empty text and single split used when
 * loading fails. StartWorkflow copies the in-memory settings into the inputs, and SetToolMode
 * chooses between V2 and the legacy path. Run hands SplitRouteCommandExecutor callbacks that
 * publish the trimmed text to RevitApi.SplitLengthString and save valid values; the pane is hidden
 * afterwards.
 */
using Autodesk.Revit.UI;
using ObteRo.Commands;
using ObteRo.DockablePanes;
using ObteRo.Models.Routing.Settings;
using ObteRo.Services.Routing.Settings;
using ObteRo.Utils;
using ObteRo.Domain.Routing;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ObteRo.ViewModel
{
    public sealed class SplitRoutePaneViewModel : INotifyPropertyChanged
    {
        private readonly SplitRouteSettingsJsonStore _settingsStore;
        private readonly SplitRouteSettings _settings;
        /// <summary>
        /// Starts false, so the first save failure always shows a dialog.
        /// </summary>
        private bool _hasShownSaveError;
        private SplitRouteToolMode _toolMode;
        private RoutePaneManager? _paneManager;
        private bool _isSplitOnce;
        private string _splitLengthText = string.Empty;
        private string _toolTitle = "ルート割付";

        /// <summary>
        /// Divide用ViewModelを初期化します。
        /// </summary>
        /// <param name="settingsStore">設定ストア。</param>
        public SplitRoutePaneViewModel(SplitRouteSettingsJsonStore settingsStore)
        {
            // A failed load shows a dialog and continues with defaults, so _settings is never null
            // after construction.
            _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
            try
            {
                _settings = _settingsStore.Load();
                // A null stored text becomes empty text.
                _splitLengthText = _settings.SplitLengthText ?? string.Empty;
                _isSplitOnce = _settings.IsSplitOnce;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("設定エラー", $"ルート割付設定の読み込みに失敗しました。\n{ex.Message}");
                _settings = new SplitRouteSettings
                {
                    SplitLengthText = string.Empty,
                    IsSplitOnce = false
                };
                _splitLengthText = _settings.SplitLengthText;
                _isSplitOnce = _settings.IsSplitOnce;
            }
        }

        /// <summary>
        /// 分割長（文字列）。
        /// </summary>
        public string SplitLengthText
        {
            get => _splitLengthText;
            set
            {
                if (value == _splitLengthText)
                {
                    return;
                }
                _splitLengthText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 表示用ツールタイトル。
        /// </summary>
        public string ToolTitle
        {
            get => _toolTitle;
            private set
            {
                if (value == _toolTitle)
                {
                    return;
                }

                _toolTitle = value;
                OnPropertyChanged();
            }
        }

        public bool IsContinuousSplit
        {
            get => !_isSplitOnce; // 継続分割 = 非単発
            set
            {
                // Stores the inverse: assigning true sets _isSplitOnce to false. The value is
                // saved only when the V2 callback in Run reads it.
                bool newSplitOnce = !value;
                if (newSplitOnce == _isSplitOnce) return;
                _isSplitOnce = newSplitOnce;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Only V2 shows the continuous option. The value is computed from _toolMode, so
        /// SetToolMode raises its change explicitly.
        /// </summary>
        public Visibility ContinuousSplitVisibility
        {
            get => _toolMode == SplitRouteToolMode.V2 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 保存された設定を入力欄へ反映します。
        /// </summary>
        /// <param name="paneManager">ペイン表示状態を管理するRoutePaneManager。</param>
        public void StartWorkflow(RoutePaneManager paneManager)
        {
            _paneManager = paneManager ?? throw new ArgumentNullException(nameof(paneManager));
            // These values come from _settings in memory, which Run updates only with valid text.
            // An invalid entry left from an earlier run is therefore replaced here by the last
            // saved text.
            SplitLengthText = _settings.SplitLengthText ?? string.Empty;
            IsContinuousSplit = !_settings.IsSplitOnce;
        }

        /// <summary>
        /// ルート割付ツールモードを設定します（V1/V2）。
        /// </summary>
        /// <param name="toolMode">ルート割付ツールモード。</param>
        public void SetToolMode(SplitRouteToolMode toolMode)
        {
            _toolMode = toolMode;
            ToolTitle = "ルート割付";
            OnPropertyChanged(nameof(ContinuousSplitVisibility));
        }

        /// <summary>
        /// ルート割付コマンドを実行します。
        /// </summary>
        /// <param name="paneMgr">ペイン表示状態を管理するRoutePaneManager。</param>
        public void Run(RoutePaneManager paneMgr)
        {
            ArgumentNullException.ThrowIfNull(paneMgr, nameof(paneMgr));
            _paneManager = paneMgr;

            var error = string.Empty;
            // The legacy path receives no error reference, so error stays empty there and a failed
            // result shows no dialog.
            Result result = _toolMode switch
            {
                SplitRouteToolMode.V2 => SplitRouteCommandExecutor.ExecuteV2(
                    () =>
                    {
                        // When invoked, the callback publishes the trimmed text to
                        // RevitApi.SplitLengthString even if it is invalid. Only text that
                        // SplitLengthsValueObject accepts is stored in _settings and saved.
                        var text = SplitLengthText.Trim();
                        RevitApi.SplitLengthString = text;
                        if (IsValidSplitLengthText(text))
                        {
                            _settings.SplitLengthText = text;
                            TrySaveSettings();
                        }
                        return text;
                    },
                    () =>
                    {
                        // Saves the current flag on every call, with no validation.
                        _settings.IsSplitOnce = _isSplitOnce;
                        TrySaveSettings();
                        return _isSplitOnce;
                    },
                    ref error
                ),
                _ => SplitRouteCommandExecutor.ExecuteLegacy(
                    () =>
                    {
                        var text = SplitLengthText.Trim();
                        RevitApi.SplitLengthString = text;
                        if (IsValidSplitLengthText(text))
                        {
                            _settings.SplitLengthText = text;
                            TrySaveSettings();
                        }
                        return text;
                    }
                )
            };
            
            if (result == Result.Failed)
            {
                if (!string.IsNullOrWhiteSpace(error))
                {
                    TaskDialog.Show("エラー", error);
                }
            }

            // The pane is hidden whatever the result, including after an error dialog.
            _paneManager.Hide();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Text is valid when the SplitLengthsValueObject constructor throws neither
        /// ArgumentException nor FormatException; any other exception propagates to the caller.
        /// </summary>
        private static bool IsValidSplitLengthText(string splitLengthText)
        {
            try
            {
                _ = new SplitLengthsValueObject(splitLengthText);
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Save errors never escape. A failure shows a dialog only if the previous save attempt
        /// succeeded, so consecutive failures produce one message, and the next success re-arms it.
        /// </summary>
        private void TrySaveSettings()
        {
            try
            {
                _settingsStore.Save(_settings);
                _hasShownSaveError = false;
            }
            catch (Exception ex)
            {
                if (_hasShownSaveError)
                {
                    return;
                }

                _hasShownSaveError = true;
                TaskDialog.Show("設定エラー", $"ルート割付設定の保存に失敗しました。\n{ex.Message}");
            }
        }
    }
}
