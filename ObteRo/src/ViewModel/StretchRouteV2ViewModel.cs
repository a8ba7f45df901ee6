/*
 * Holds the inputs for the V2 route stretch: click mode, a length in millimetres taken from a
 * settings provider (4000 if loading fails), and a route mode that picks the logged command name.
 * Run executes the injected StretchRouteApplicationServiceBase with callbacks that read the
 * current inputs, and wraps the call in session logging. It begins a command, collects family and
 * type names of the ducts the service reports through OnDuctsSelected, and ends the command with
 * those names. On an exception it also records and flushes the error before rethrowing, and the
 * pane is hidden in every case.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using ObteRo.DockablePanes;
using ObteRo.Models.Routing.Settings;
using ObteRo.Services.Routing.Settings;
using ObteRo.Utils;
using ObteRo.Application.Logging;
using ObteRo.Application.Routing;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Logging;
using ObteRo.Infrastructure.Family;
using ObteRo.Infrastructure.Logging;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ObteRo.ViewModel
{
    public class StretchRouteV2ViewModel : INotifyPropertyChanged
    {
        private readonly RouteLengthSettings _settings;
        /// <summary>
        /// Not readonly, so that RefreshApplicationService can replace it between runs.
        /// </summary>
        private StretchRouteApplicationServiceBase _stretchRouteService;
        private bool _isClickMode;
        private double _routeLengthMm;
        private RouteMode _routeMode;

        public StretchRouteV2ViewModel(
            StretchRouteApplicationServiceBase stretchRouteService,
            IRouteLengthSettingsProvider settingsProvider)
        {
            ArgumentNullException.ThrowIfNull(stretchRouteService, nameof(stretchRouteService));
            ArgumentNullException.ThrowIfNull(settingsProvider, nameof(settingsProvider));

            _stretchRouteService = stretchRouteService;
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

                // Both defaults fall back to 4000 mm, so the view model is still built when the
                // provider throws.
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
                // CanEditRouteLength is derived from this flag, so its change is raised here too.
                OnPropertyChanged(nameof(CanEditRouteLength));
            }
        }

        public double RouteLengthMm
        {
            get => _routeLengthMm;
            set
            {
                // double.Equals treats NaN as equal to NaN, so assigning NaN twice raises a single
                // change.
                if (value.Equals(_routeLengthMm))
                {
                    return;
                }

                _routeLengthMm = value;
                OnPropertyChanged();
            }
        }

        public bool CanEditRouteLength => !_isClickMode;

        public RouteMode RouteMode
        {
            get => _routeMode;
            set
            {
                if (value == _routeMode) return;
                _routeMode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 次回ボタン押下時などにアプリケーションサービスを再生成できるように入れ替えます。
        /// </summary>
        public void RefreshApplicationService(StretchRouteApplicationServiceBase stretchRouteService)
        {
            ArgumentNullException.ThrowIfNull(stretchRouteService, nameof(stretchRouteService));
            _stretchRouteService = stretchRouteService;
        }

        public void Run(RoutePaneManager paneMgr)
        {
            ArgumentNullException.ThrowIfNull(paneMgr, nameof(paneMgr));

            // A hidden pane means no run and no log entry.
            if (!paneMgr.IsShown())
            {
                return;
            }

            var commandName = this.RouteMode switch
            {
                RouteMode.GuideLine => "ルート移動(ガイドライン)",
                RouteMode.Surface => "ルート移動(参照面)",
                _ => "ルートストレッチV2"
            };
            // A new session log service with an in-memory repository is built on each run, so runs
            // do not share session state.
            var commonContext = CommonLogContextFactory.Create(RevitApi.Uiapp.Application.VersionNumber, RevitApi.Uiapp.Application.Username);
            var sessionLogService = new SessionLogApplicationService(
                new InMemorySessionLogRepository(),
                new UsageLogApplicationService(new UsageLogGateway()));
            var sessionID = sessionLogService.BeginCommand(commandName, commonContext);
            var stretchedComponents = new List<(string FamilyName, string TypeName)>();
            // Replaces any callback from an earlier run, so names go only into this run's list.
            // Each duct adds one (family, type) pair, whatever TryResolveFamilyAndTypeName
            // returns.
            _stretchRouteService.OnDuctsSelected = ducts =>
            {
                foreach (RoutingBusductEntity duct in ducts)
                {
                    RevitElementNameResolver.TryResolveFamilyAndTypeName(RevitApi.Doc, duct.Id, out var familyName, out var typeName);
                    stretchedComponents.Add((familyName, typeName));
                }
            };

            // Makes the completion entry be written once: the catch writes it and sets this flag,
            // and finally writes it only while the flag is false.
            var isErrorHandled = false;
            try
            {
                // The service gets callbacks, so it reads the click mode and length at the moment
                // it needs them.
                _stretchRouteService.Execute(
                    () => _isClickMode,
                    () => _routeLengthMm
                );
            }
            catch (Exception ex)
            {
                sessionLogService.RecordPendingBeginOnError(sessionID, commonContext);
                LogStretchedComponentsCompletion(sessionLogService, sessionID, commandName, commonContext, stretchedComponents);
                isErrorHandled = true;
                try
                {
                    // The async flush runs on the thread pool and is waited on for at most 3
                    // seconds; a timeout returns without cancelling it. Any exception from the
                    // wait is swallowed, so throw; rethrows the original exception with its stack
                    // trace.
                    _ = System.Threading.Tasks.Task.Run(async () =>
                        await sessionLogService.RecordAndFlushErrorAsync(
                            sessionID,
                            commonContext,
                            ex,
                            "StretchRouteV2実行中").ConfigureAwait(false))
                        .Wait(System.TimeSpan.FromSeconds(3));
                }
                catch
                {
                }
                throw;
            }
            finally
            {
                if (!isErrorHandled)
                {
                    LogStretchedComponentsCompletion(sessionLogService, sessionID, commandName, commonContext, stretchedComponents);
                }

                // Runs even when the exception is rethrown.
                paneMgr.Hide();
            }
        }

        private static void LogStretchedComponentsCompletion(
            SessionLogApplicationService sessionLogService,
            System.Guid sessionID,
            string commandName,
            CommonLogContextValueObject context,
            List<(string FamilyName, string TypeName)> stretchedComponents)
        {
            // Names are joined in list order, so the n-th family matches the n-th type. An empty
            // list passes null for both rather than an empty string.
            var familyNames = stretchedComponents.Count > 0
                ? string.Join(", ", stretchedComponents.Select(c => c.FamilyName))
                : null;
            var typeNames = stretchedComponents.Count > 0
                ? string.Join(", ", stretchedComponents.Select(c => c.TypeName))
                : null;
            sessionLogService.EndCommand(
                sessionID,
                commandName,
                context,
                familyNames,
                typeNames);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
