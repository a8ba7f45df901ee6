/*
 * Runs an interactive route-stretch session in Revit from a dockable pane and logs its use. Run
 * opens a usage-log entry, asks the application service to start drag selection and stores the
 * outcome in IsSessionRunning. Confirm queues a commit on an external event; each successful
 * commit records the family and type names of the prepared ducts and then restarts drag selection,
 * so one session can cover several stretches. The session ends when selection cannot restart, when
 * the service reports a cancellation, or on an error. Each of those paths clears IsSessionRunning,
 * calls EndSessionLogging and hides the pane. IsSessionRunning also enables ConfirmCommand and
 * locks the route-allocation toggle while a session runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using ObteRo.DockablePanes;
using ObteRo.ExternalEvents;
using ObteRo.Commands;
using ObteRo.Models.Routing.Settings;
using ObteRo.Services.Routing.Settings;
using ObteRo.View.StretchRoute;
using ObteRo.Utils;
using ObteRo.Application.Logging;
using ObteRo.Domain.Logging;
using ObteRo.Application.Routing;
using ObteRo.Infrastructure.Family;
using ObteRo.Infrastructure.Logging;
using Autodesk.Revit.UI;
using Exception = System.Exception;

namespace ObteRo.ViewModel
{
    public class ObjectDragStretchRouteViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed at construction; in the code shown it only chooses the command name used in the
        /// log entries.
        /// </summary>
        private readonly ObjectDragStretchToolMode _toolMode;

        /// <summary>
        /// HdChainV2 gives the V2 name and every other mode, including Legacy, gives the
        /// drag-specified name. The same string goes to BeginCommand and EndCommand so both entries
        /// match.
        /// </summary>
        private string CommandName => _toolMode == ObjectDragStretchToolMode.HdChainV2
            ? "ルート移動(ドラッグストレッチV2)"
            : "ルート移動(ドラッグ指定)";
        /// <summary>
        /// Not readonly because RefreshApplicationService swaps in a new service.
        /// </summary>
        private ObjectDragStretchRouteApplicationService _stretchRouteService;
        private readonly IExternalEventDispatcher _externalEventDispatcher;
        private readonly DockablePaneCommonSettingsJsonStore _dockablePaneCommonSettingsStore;

        /// <summary>
        /// Set by Run even when the pane is not shown. The handlers use null-conditional calls
        /// because this stays null until the first Run.
        /// </summary>
        private RoutePaneManager? _paneManager;

        /// <summary>
        /// Each view model builds its own log service over an in-memory repository, so session log
        /// state lives only as long as this instance.
        /// </summary>
        private readonly SessionLogApplicationService _sessionLogService = new SessionLogApplicationService(
            new InMemorySessionLogRepository(),
            new UsageLogApplicationService(new UsageLogGateway()));
        /// <summary>
        /// The session ID, context and ended flag are shared by Run, EndSessionLogging and
        /// SendErrorLog. The context stays null until a Run with a shown pane, and both logging
        /// methods do nothing before then.
        /// </summary>
        private Guid _currentSessionID;
        private CommonLogContextValueObject? _currentContext;
        private bool _sessionLogEnded;
        /// <summary>
        /// Gets one entry per prepared duct for every successful commit in the session and is
        /// cleared at Run. Duplicates are kept, so a family committed twice appears twice in the
        /// joined log text.
        /// </summary>
        private readonly List<(string FamilyName, string TypeName)> _stretchedComponents = new();

        public ObjectDragStretchRouteViewModel(
            ObjectDragStretchRouteApplicationService stretchRouteService,
            IExternalEventDispatcher externalEventDispatcher,
            DockablePaneCommonSettingsJsonStore dockablePaneCommonSettingsStore,
            ObjectDragStretchToolMode toolMode = ObjectDragStretchToolMode.Legacy)
        {
            ArgumentNullException.ThrowIfNull(stretchRouteService);
            ArgumentNullException.ThrowIfNull(externalEventDispatcher);
            ArgumentNullException.ThrowIfNull(dockablePaneCommonSettingsStore);
            _stretchRouteService = stretchRouteService;
            _externalEventDispatcher = externalEventDispatcher;
            _dockablePaneCommonSettingsStore = dockablePaneCommonSettingsStore;
            _toolMode = toolMode;
            // The handler moves with the service in RefreshApplicationService, so cancellations
            // from the current service always reach this view model.
            _stretchRouteService.DirectionSelectionCanceled += OnDirectionSelectionCanceled;

            // Confirm is enabled only while a session runs; the IsSessionRunning setter forces WPF
            // to re-query this.
            ConfirmCommand = new RelayCommand(Confirm, CanOperate);
        }

        public ICommand ConfirmCommand { get; }

        private bool _isSessionRunning;
        public bool IsSessionRunning
        {
            get => _isSessionRunning;
            // An equal value returns early, so no notification or command re-query is raised.
            // InvalidateRequerySuggested makes WPF call CanOperate again so the Confirm button
            // follows the flag.
            private set
            {
                if (value == _isSessionRunning)
                {
                    return;
                }

                _isSessionRunning = value;
                OnPropertyChanged(nameof(IsSessionRunning));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Passed to BeginDragSelection each time selection starts, so a change takes effect at the
        /// next Run or after the next commit.
        /// </summary>
        private bool _isRouteAllocationEnabled = true;

        public bool IsRouteAllocationEnabled
        {
            get => _isRouteAllocationEnabled;
            set
            {
                if (value == _isRouteAllocationEnabled)
                {
                    return;
                }

                _isRouteAllocationEnabled = value;
                OnPropertyChanged(nameof(IsRouteAllocationEnabled));
            }
        }

        /// <summary>
        /// Its change notification is raised by OnPropertyChanged whenever IsSessionRunning
        /// changes, because nothing else notifies this computed value.
        /// </summary>
        public bool CanEditRouteAllocation => !IsSessionRunning;

        /// <summary>
        /// Detaches from the old service before attaching to the new one, so only the current
        /// service can end the session. Session and log state are left as they are.
        /// </summary>
        public void RefreshApplicationService(ObjectDragStretchRouteApplicationService stretchRouteService)
        {
            ArgumentNullException.ThrowIfNull(stretchRouteService);

            _stretchRouteService.DirectionSelectionCanceled -= OnDirectionSelectionCanceled;
            _stretchRouteService = stretchRouteService;
            _stretchRouteService.DirectionSelectionCanceled += OnDirectionSelectionCanceled;
        }

        /// <summary>
        /// If the pane is not shown, nothing is logged or started. The component list and ended
        /// flag are reset before selection starts, so the failure paths below close this session's
        /// log entry.
        /// </summary>
        public void Run(RoutePaneManager paneManager)
        {
            ArgumentNullException.ThrowIfNull(paneManager);

            _paneManager = paneManager;
            if (!paneManager.IsShown())
            {
                return;
            }

            _currentContext = CommonLogContextFactory.Create(
                RevitApi.Uiapp.Application.VersionNumber,
                RevitApi.Uiapp.Application.Username);
            _currentSessionID = _sessionLogService.BeginCommand(
                CommandName,
                _currentContext);
            _stretchedComponents.Clear();
            _sessionLogEnded = false;
            try
            {
                var isStarted = _stretchRouteService.BeginDragSelection(_isRouteAllocationEnabled);
                IsSessionRunning = isStarted;
                // A false result ends the session at once: the log is closed and the pane hidden.
                if (!isStarted)
                {
                    EndSessionLogging();
                    paneManager.Hide();
                }
            }
            catch (Exception ex)
            {
                // The session is ended and the error logged, then the exception is rethrown to the
                // caller.
                IsSessionRunning = false;
                EndSessionLogging();
                SendErrorLog(ex);
                paneManager.Hide();
                throw;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private bool CanOperate() => IsSessionRunning;

        /// <summary>
        /// Stores the flag and notifies bindings without saving it; SaveRouteAllocationSetting
        /// persists it.
        /// </summary>
        public void ApplyInitialRouteAllocationEnabled(bool isEnabled)
        {
            if (isEnabled == _isRouteAllocationEnabled)
            {
                return;
            }

            _isRouteAllocationEnabled = isEnabled;
            OnPropertyChanged(nameof(IsRouteAllocationEnabled));
        }

        /// <summary>
        /// Saves a new settings object with only this flag set; every other property keeps the
        /// value a new DockablePaneCommonSettings has.
        /// </summary>
        public void SaveRouteAllocationSetting()
        {
            _dockablePaneCommonSettingsStore.Save(new DockablePaneCommonSettings
            {
                IsRouteAllocationEnabled = _isRouteAllocationEnabled
            });
        }

        private void Confirm()
        {
            // Checked on the calling thread, so the user gets the message without any work being
            // queued.
            if (!_stretchRouteService.CanCommitCurrentDirection)
            {
                MessageBox.Show(
                    "操作点をストレッチ方向へドラッグしてから確定してください。",
                    "ルートストレッチ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The commit runs later through the external-event dispatcher, not inside this command
            // handler.
            _externalEventDispatcher.Enqueue(() =>
            {
                try
                {
                    // Read before CommitCurrentDirection is called, so the loop uses what the
                    // service exposed ahead of the commit.
                    var preparedDucts = _stretchRouteService.PreparedDucts;
                    if (!_stretchRouteService.CommitCurrentDirection())
                    {
                        // A failed commit ends the session without adding anything to the
                        // component list.
                        IsSessionRunning = false;
                        EndSessionLogging();
                        _paneManager?.Hide();
                        return;
                    }

                    foreach (var duct in preparedDucts)
                    {
                        RevitElementNameResolver.TryResolveFamilyAndTypeName(
                            RevitApi.Doc,
                            duct.Id,
                            out var familyName,
                            out var typeName);
                        _stretchedComponents.Add((familyName, typeName));
                    }

                    // Restarts drag selection so the user can stretch again in the same session;
                    // false ends it.
                    var canContinue = _stretchRouteService.BeginDragSelection(_isRouteAllocationEnabled);
                    IsSessionRunning = canContinue;
                    if (!canContinue)
                    {
                        EndSessionLogging();
                        _paneManager?.Hide();
                    }
                }
                catch (Exception ex)
                {
                    // Unlike Run, this handler does not rethrow. It ends the session, logs the
                    // error and shows the exception text in a Revit TaskDialog.
                    IsSessionRunning = false;
                    EndSessionLogging();
                    SendErrorLog(ex);
                    _paneManager?.Hide();
                    TaskDialog.Show("エラー", ex.ToString());
                }
            });
        }

        /// <summary>
        /// Delegates to the service. State here changes only if the service then raises
        /// DirectionSelectionCanceled.
        /// </summary>
        public void CancelCurrentSession()
        {
            _stretchRouteService.CancelCurrentSession();
        }

        private void OnDirectionSelectionCanceled()
        {
            IsSessionRunning = false;
            EndSessionLogging();
            _paneManager?.Hide();
        }

        private void EndSessionLogging()
        {
            // The flag is set before writing, so later end paths in the same session, such as a
            // cancel after a failed commit, write nothing more.
            if (_sessionLogEnded || _currentContext == null)
            {
                return;
            }

            _sessionLogEnded = true;
            _sessionLogService.RecordPendingBeginOnError(_currentSessionID, _currentContext);
            // For example, [("A","T1"),("B","T2")] gives "A, B" and "T1, T2". An empty list passes
            // null for both.
            var familyNames = _stretchedComponents.Count > 0
                ? string.Join(", ", _stretchedComponents.Select(c => c.FamilyName))
                : null;
            var typeNames = _stretchedComponents.Count > 0
                ? string.Join(", ", _stretchedComponents.Select(c => c.TypeName))
                : null;
            _sessionLogService.EndCommand(
                _currentSessionID,
                CommandName,
                _currentContext,
                familyNames,
                typeNames);
        }

        private void SendErrorLog(Exception ex)
        {
            if (_currentContext == null)
            {
                return;
            }

            try
            {
                // Waits at most three seconds. If the time runs out, the method returns while the
                // task may still be running.
                Task.Run(() => _sessionLogService.RecordAndFlushErrorAsync(
                    _currentSessionID,
                    _currentContext,
                    ex,
                    "StretchRouteV2(オブジェクトドラッグ)実行中")).Wait(TimeSpan.FromSeconds(3));
            }
            catch
            {
                // 通信失敗時も操作停止を優先する。
            }
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            // Adds the CanEditRouteAllocation notification that the IsSessionRunning setter relies
            // on.
            if (propertyName == nameof(IsSessionRunning))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanEditRouteAllocation)));
            }
        }
    }
}
