/*
 * Holds the same pane inputs as the V2 view model, but drives a CreateRoute object directly. Run
 * selects a component, creates a first route and then keeps creating routes while the pane stays
 * shown and each step succeeds. It then clears guides, confirms and hides the pane. Errors are
 * sent to an optional (title, message) callback instead of a message box.
 */
using System;
using System.ComponentModel;
using System.Windows;
using ObteRo.DockablePanes;
using ObteRo.Models.Routing;
using ObteRo.Models.Routing.Settings;
using ObteRo.Models.Routing.RouteCreateServices;
using ObteRo.Services.Routing.Settings;
using System.Runtime.CompilerServices;

namespace ObteRo.ViewModel
{
    public class CreateRouteViewModel : INotifyPropertyChanged
    {
        private readonly RouteLengthSettings _settings;
        private readonly DockablePaneCommonSettingsJsonStore _dockablePaneCommonSettingsStore;

        private bool _isClickMode;
        /// <summary>
        /// クリックした位置まで作図モードON/OFF共通管理プロパティ
        /// </summary>
        public bool IsClickMode
        {
            get => _isClickMode;
            set
            {
                if (value == _isClickMode) return;
                _isClickMode = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanEditRouteLength));
            }
        }

        private double _routeLengthMm;
        /// <summary>
        /// ルート直線距離[mm]
        /// </summary>
        public double RouteLengthMm
        {
            get => _routeLengthMm;
            set
            {
                if (value.Equals(_routeLengthMm)) return;
                _routeLengthMm = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Takes the title first and the message second; when it is null, errors are dropped
        /// without being shown.
        /// </summary>
        private readonly Action<string, string> _showError;
        private bool _isRouteAllocationEnabled = true;
        /// <summary>
        /// ルート割付ON/OFF
        /// </summary>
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

        /// <summary>
        /// イベントハンドラなしで共通プロパティを直接書き換える
        /// </summary>
        public void ApplyInitialRouteAllocationEnabled(bool isEnabled)
        {
            if (isEnabled == _isRouteAllocationEnabled) return;

            _isRouteAllocationEnabled = isEnabled;
            OnPropertyChanged(nameof(IsRouteAllocationEnabled));
        }

        public CreateRouteViewModel(
            IRouteLengthSettingsProvider settingsProvider,
            DockablePaneCommonSettingsJsonStore dockablePaneCommonSettingsStore,
            Action<string, string> showError = null)
        {
            // Nothing is null-checked here. A null settingsProvider throws inside the try below
            // and falls back to defaults, and a null store fails later inside
            // SaveRouteAllocationSetting, where it is reported through _showError.
            _dockablePaneCommonSettingsStore = dockablePaneCommonSettingsStore;
            _showError = showError;

            try
            {
                _settings = settingsProvider.Get();
                _routeLengthMm = _settings.DefaultCreateRouteLengthMm;
            }
            catch (Exception ex)
            {
                // 失敗時のフォールバック
                _showError?.Invoke(
                    "設定エラー",
                    $"ルート長さ設定の読み込みに失敗しました：\n{ex.Message}");

                // Fallback of 4000 mm for both defaults, matching the V2 view model.
                _settings = new RouteLengthSettings
                {
                    DefaultCreateRouteLengthMm = 4000,
                    DefaultStretchRouteLengthMm = 4000
                };
                _routeLengthMm = _settings.DefaultCreateRouteLengthMm;
            }
        }
        /// <summary>
        /// 入力可否（クリックモードがオフならユーザー入力可能）
        /// </summary>
        public bool CanEditRouteLength => !_isClickMode;

        /// <summary>
        /// ルート作成を実行する。
        /// Paneが表示されている間は次のルートを作成し続け、終了後にPaneを閉じる。
        /// </summary>
        public void Run(RoutePaneManager paneMgr)
        {
            // Local functions read the properties at each call, so pane edits made between routes
            // reach the router.
            bool getIsClickMode() => IsClickMode;
            double getRouteLengthMm() => RouteLengthMm;
            bool getIsRouteAllocationEnabled() => IsRouteAllocationEnabled;

            var router = new CreateRoute();
            // When the pane is already closed, guides are cleared and the method returns without
            // calling Hide.
            if (!paneMgr.IsShown())
            {
                router.ClearGuides();
                return;
            }

            // If selection fails, the pane is hidden without clearing guides or confirming.
            if (!router.SelectStructuralComponent())
            {
                paneMgr.Hide();
                return;
            }
            // Checked again because selection happens between the two checks; if the pane was
            // closed, guides are cleared and the pane is hidden.
            if (!paneMgr.IsShown())
            {
                router.ClearGuides();
                paneMgr.Hide();
                return;
            }

            // If the first route fails, the pane is hidden without ConfirmAndFinish.
            if (!router.CreateFirstRoute(getIsClickMode, getRouteLengthMm, getIsRouteAllocationEnabled))
            {
                paneMgr.Hide();
                return;
            }

            // Stops as soon as the pane is closed or CreateNextRoute returns false; the pane is
            // checked first, so no further route is attempted once it is closed.
            while (paneMgr.IsShown() && router.CreateNextRoute(getIsClickMode, getRouteLengthMm, getIsRouteAllocationEnabled))
            {
                // 終端まで続ける
            }

            // Guides are cleared before confirming, and only on the path that created at least the
            // first route.
            router.ClearGuides();
            router.ConfirmAndFinish();

            // 終端まで実行したらPaneを閉じる
            paneMgr.Hide();
        }

        /// <summary>
        /// Pane を閉じたタイミングでルート割付の状態を保存する。
        /// </summary>
        public void SaveRouteAllocationSetting()
        {
            try
            {
                _dockablePaneCommonSettingsStore.Save(
                    new DockablePaneCommonSettings
                    {
                        IsRouteAllocationEnabled = _isRouteAllocationEnabled
                    });
            }
            catch (Exception ex)
            {
                // Reported through the callback and not rethrown, so closing the pane still
                // completes.
                _showError?.Invoke(
                    "設定保存エラー",
                    $"DockablePane 共通設定の保存に失敗しました：\n{ex.Message}");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
