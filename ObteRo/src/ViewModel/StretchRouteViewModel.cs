/*
 * Holds the click-mode flag and route length for the original route stretch; the length comes from
 * a settings provider, with 4000 mm used when loading fails. Run creates a new StretchRoute on
 * each call. A hidden pane only clears guide lines; otherwise the stretch runs with callbacks that
 * read the current inputs, and then the pane is hidden.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.Revit.UI;
using ObteRo.DockablePanes;
using ObteRo.Models.Routing.Stretch;
using ObteRo.Models.Routing.Settings;
using ObteRo.Services.Routing.Settings;

namespace ObteRo.ViewModel
{
    public class StretchRouteViewModel : INotifyPropertyChanged
    {
        private readonly RouteLengthSettings _settings;
        private bool _isClickMode;
        private double _routeLengthMm;

        public StretchRouteViewModel(IRouteLengthSettingsProvider settingsProvider)
        {
            try
            {
                _settings = settingsProvider.Get();
                _routeLengthMm = _settings.DefaultStretchRouteLengthMm;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"ルート長さ設定の読み込みに失敗しました：\n{ex.Message}",
                    "設定エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );

                // After reporting the error, both defaults fall back to 4000 mm.
                _settings = new RouteLengthSettings
                {
                    DefaultCreateRouteLengthMm = 4000.0,
                    DefaultStretchRouteLengthMm = 4000.0
                };
                _routeLengthMm = _settings.DefaultStretchRouteLengthMm;
            }
        }

        public bool IsClickMode
        {
            get => _isClickMode;
            set
            {
                if (value == _isClickMode)
                {
                    return;
                }

                _isClickMode = value;
                OnPropertyChanged();
                // CanEditRouteLength depends on this flag, so its change is raised too; the length
                // is editable only outside click mode.
                OnPropertyChanged(nameof(CanEditRouteLength));
            }
        }

        public double RouteLengthMm
        {
            get => _routeLengthMm;
            set
            {
                if (value.Equals(_routeLengthMm))
                {
                    return;
                }

                _routeLengthMm = value;
                OnPropertyChanged();
            }
        }

        public bool CanEditRouteLength => !_isClickMode;

        public void Run(RoutePaneManager paneMgr)
        {
            var stretchRoute = new StretchRoute();

            if (!paneMgr.IsShown())
            {
                // When the pane is hidden, leftover guide lines are cleared and the stretch is not
                // run.
                stretchRoute.TryClearGuideLines();
                return;
            }

            // The lambdas read the properties when the stretch calls them, not when Run starts.
            stretchRoute.Execute(
                () => IsClickMode,
                () => RouteLengthMm
            );

            paneMgr.Hide();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
