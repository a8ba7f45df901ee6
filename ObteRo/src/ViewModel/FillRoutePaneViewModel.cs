/*
 * Holds the on/off state of route allocation for a dockable pane and the pane's tool title, and
 * reports changes to both through PropertyChanged for WPF bindings. StartWorkflow reads the flag
 * from the injected JSON settings store, and SaveRouteAllocationSetting writes it back, so callers
 * load before the user toggles and save afterward. Both methods show store failures in an error
 * dialog instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Runtime.CompilerServices;
using ObteRo.Services.Routing.Settings;


namespace ObteRo.ViewModel
{
    public sealed class FillRoutePaneViewModel : INotifyPropertyChanged
    {
        private readonly DockablePaneCommonSettingsJsonStore _settingsStore;

        private bool _isRouteAllocationEnabled = true;
        private string _toolTitle = "ルート補完";

        public FillRoutePaneViewModel(DockablePaneCommonSettingsJsonStore settingsStore)
        {
            // A store is required because every load and save goes through it, so passing null
            // fails at construction rather than on the first workflow.
            _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        }


        public string ToolTitle
        {
            get => _toolTitle;
            private set
            {
                if (value == _toolTitle) return;
                _toolTitle = value;
                OnPropertyChanged();
            }
        }

        public bool IsRouteAllocationEnabled
        {
            get => _isRouteAllocationEnabled;
            set
            {
                if (value == _isRouteAllocationEnabled) return;
                _isRouteAllocationEnabled = value;
                OnPropertyChanged();
            }
        }

        public void StartWorkflow()
        {
            // ① DockablePane共通設定を読み込む
            try
            {
                var settings = _settingsStore.Load();
                // Assigning through the property rather than the field raises PropertyChanged, so
                // a bound toggle updates; if Load throws, the flag keeps its prior value, which is
                // true on a fresh instance.
                IsRouteAllocationEnabled = settings.IsRouteAllocationEnabled;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "DockablePane 共通設定の読み込みに失敗しました：\n" + ex.Message,
                    "設定エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        public void SetToolMode()
        {
            ToolTitle = "ルート補完";
        }


        public void SaveRouteAllocationSetting()
        {
            try
            {
                // The saved object is built anew from the current flag, not from what Load
                // returned.
                var current = new Models.Routing.Settings.DockablePaneCommonSettings
                {
                    IsRouteAllocationEnabled = _isRouteAllocationEnabled
                };

                _settingsStore.Save(current);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "DockablePane 共通設定の保存に失敗しました：\n" + ex.Message,
                    "設定保存エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
