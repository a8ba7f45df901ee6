/*
 * Drives a dockable-pane workflow where the user picks an electrical circuit in the model view,
 * chooses layout conditions from a chain of dependent lists, and runs routing for that circuit.
 * Run loads circuits and specs, opens a usage-log session and queues the pick loop on the external
 * event dispatcher. ExecuteRouting validates the choices, queues the routing call, and then queues
 * the pick loop again. Selecting a spec cascades through rated voltages, wiring methods, materials
 * and current ratings, and each level clears the levels below it and selects its first entry.
 * Errors are shown through the notification service and sent to the session log.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ObteRo.DockablePanes;
using ObteRo.ExternalEvents;
using ObteRo.Models.Routing.Settings;
using ObteRo.Services.Routing.Settings;
using ObteRo.Utils;
using static ObteRo.Utils.RevitApi;
using ObteRo.Application.Circuit;
using ObteRo.Application.Logging;
using ObteRo.Application.Notification;
using ObteRo.Domain.Circuit;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Logging;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Logging;

namespace ObteRo.ViewModel;

public class CircuitLayoutV2ViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// These keys are passed to EnqueueExclusive to tag the pick loop and the routing job.
    /// CommandName is used both to open and to close the log session.
    /// </summary>
    private const string PickOperationKey = "CircuitLayoutV2Pick";
    private const string RouteOperationKey = "CircuitLayoutV2Route";
    private const string CommandName = "ルート作成(パス参照)";

    /// <summary>
    /// These are not readonly because RefreshApplicationService can swap them after construction.
    /// </summary>
    private CircuitLayoutApplicationService _service;
    private IElectricalCircuitSelector _circuitSelector;
    private readonly IExternalEventDispatcher _externalEventDispatcher;
    private readonly DockablePaneCommonSettingsJsonStore _settingsStore;
    private readonly INotificationService _notificationService;
    private RoutePaneManager _paneManager;

    /// <summary>
    /// Each view model instance owns its own session log service backed by an in-memory repository,
    /// so a session begun in Run is ended by the same instance.
    /// </summary>
    private readonly SessionLogApplicationService _sessionLogService =
        new(new InMemorySessionLogRepository(), new UsageLogApplicationService(new UsageLogGateway()));

    /// <summary>
    /// Both are set on each Run once the pane is shown. Until then the context stays null and
    /// SendErrorLog sends nothing.
    /// </summary>
    private Guid _currentSessionID;
    private CommonLogContextValueObject _currentContext;
    
    #region プロパティ

    public ObservableCollection<CircuitEntity> Circuits { get; } = new();

    public ObservableCollection<CircuitLayoutSpecValueObject> Specs { get; } = new();

    public ObservableCollection<RatedVoltageValueObject> RatedVoltages { get; } = new();

    public ObservableCollection<WiringSystemValueObject> WiringMethods { get; } = new();

    public ObservableCollection<MaterialValueObject> MaterialOptions { get; } = new();

    public ObservableCollection<RatedCurrentValueObject> CurrentRatings { get; } = new();

    private string _routingButtonText = "ルーティング";

    /// <summary>
    /// The label is reset to the default whenever a different circuit is selected, and it switches
    /// to the re-route label after a successful routing run.
    /// </summary>
    public string RoutingButtonText
    {
        get => _routingButtonText;
        private set
        {
            if (_routingButtonText != value)
            {
                _routingButtonText = value;
                OnPropertyChanged();
            }
        }
    }

    private CircuitEntity _selectedCircuit;

    public CircuitEntity SelectedCircuit
    {
        get => _selectedCircuit;
        set
        {
            // This is a reference comparison, so assigning an equal but distinct instance still
            // counts as a change and resets the button label.
            if (!ReferenceEquals(_selectedCircuit, value))
            {
                _selectedCircuit = value;
                OnPropertyChanged();
                RoutingButtonText = "ルーティング";
            }
        }
    }

    private CircuitLayoutSpecValueObject _selectedSpec;

    public CircuitLayoutSpecValueObject SelectedSpec
    {
        get => _selectedSpec;
        set
        {
            // Changing the spec rebuilds everything below it in a fixed order: the outdoor flag
            // first, then rated voltages, then wiring methods, which cascade to materials and
            // current ratings through their own setters.
            if (_selectedSpec != value)
            {
                _selectedSpec = value;
                OnPropertyChanged();
                UpdateOutdoorParameterAvailability();
                UpdateRatedVoltageOptionsForSpec(value);
                UpdateOptionsForSpec(value);
            }
        }
    }

    private RatedVoltageValueObject _selectedRatedVoltage;

    public RatedVoltageValueObject SelectedRatedVoltage
    {
        get => _selectedRatedVoltage;
        set
        {
            if (_selectedRatedVoltage != value)
            {
                _selectedRatedVoltage = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The value is computed from the current spec on each read and raises no notice itself, so
    /// UpdateRatedVoltageOptionsForSpec raises the change after rebuilding the list.
    /// </summary>
    public bool IsRatedVoltageParameterEnabled =>
        SelectedSpec != null && _service.CanEditRatedVoltage(SelectedSpec.ModelType);

    private WiringSystemValueObject _selectedWiringMethod;

    public WiringSystemValueObject SelectedWiringMethod
    {
        get => _selectedWiringMethod;
        set
        {
            if (_selectedWiringMethod != value)
            {
                _selectedWiringMethod = value;
                OnPropertyChanged();
                // This refills MaterialOptions, and selecting the first material there refills
                // CurrentRatings in turn.
                UpdateMaterialsForWiring(value);
            }
        }
    }

    private MaterialValueObject _selectedMaterial;

    public MaterialValueObject SelectedMaterial
    {
        get => _selectedMaterial;
        set
        {
            if (_selectedMaterial != value)
            {
                _selectedMaterial = value;
                OnPropertyChanged();
                UpdateCurrentsForMaterial(value);
            }
        }
    }

    private RatedCurrentValueObject _selectedCurrentRating;

    public RatedCurrentValueObject SelectedCurrentRating
    {
        get => _selectedCurrentRating;
        set
        {
            if (_selectedCurrentRating != value)
            {
                _selectedCurrentRating = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isOutdoor;

    public bool IsOutdoor
    {
        get => _isOutdoor;
        set
        {
            if (_isOutdoor != value)
            {
                _isOutdoor = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The flag defaults to true and is replaced by the stored value in
    /// ApplyInitialRouteAllocationEnabled. It is persisted only when SaveRouteAllocationSetting is
    /// called.
    /// </summary>
    private bool _isRouteAllocationEnabled = true;

    public bool IsRouteAllocationEnabled
    {
        get => _isRouteAllocationEnabled;
        set
        {
            if (_isRouteAllocationEnabled != value)
            {
                _isRouteAllocationEnabled = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Like the rated-voltage flag, these two are notified from UpdateOptionsForSpec and
    /// UpdateOutdoorParameterAvailability rather than from a setter.
    /// </summary>
    public bool IsWiringMethodEnabled =>
        SelectedSpec != null && _service.CanEditWiringMethod(SelectedSpec.ModelType);

    public bool IsOutdoorParameterEnabled =>
        SelectedSpec != null && _service.CanEditOutdoorParameter(SelectedSpec.ModelType);

    #endregion

    #region コンストラクタ

    public CircuitLayoutV2ViewModel(
        CircuitLayoutApplicationService service,
        IElectricalCircuitSelector circuitSelector,
        IExternalEventDispatcher externalEventDispatcher,
        DockablePaneCommonSettingsJsonStore settingsStore,
        INotificationService notificationService)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(circuitSelector);
        ArgumentNullException.ThrowIfNull(externalEventDispatcher);
        ArgumentNullException.ThrowIfNull(settingsStore);
        ArgumentNullException.ThrowIfNull(notificationService);

        _service = service;
        _circuitSelector = circuitSelector;
        _externalEventDispatcher = externalEventDispatcher;
        _settingsStore = settingsStore;
        _notificationService = notificationService;
    }

    /// <summary>
    /// This swaps in a new service and selector without reloading Circuits or Specs, so the
    /// existing lists and selections remain until the next Run.
    /// </summary>
    public void RefreshApplicationService(
        CircuitLayoutApplicationService service,
        IElectricalCircuitSelector circuitSelector)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(circuitSelector);

        _service = service;
        _circuitSelector = circuitSelector;
    }
    #endregion

    #region 共通設定

    public void ApplyInitialRouteAllocationEnabled()
    {
        try
        {
            // If loading throws, the user sees a notice and IsRouteAllocationEnabled keeps its
            // current value.
            var settings = _settingsStore.Load();
            IsRouteAllocationEnabled = settings.IsRouteAllocationEnabled;
        }
        catch (Exception ex)
        {
            _notificationService.Show(
                "設定エラー",
                "DockablePane 共通設定の読み込みに失敗しました。\n" + ex.Message);
        }
    }

    public void SaveRouteAllocationSetting()
    {
        try
        {
            // This writes a new settings object that holds the current flag. A failure is reported
            // to the user but is not rethrown.
            _settingsStore.Save(new DockablePaneCommonSettings
            {
                IsRouteAllocationEnabled = _isRouteAllocationEnabled
            });
        }
        catch (Exception ex)
        {
            _notificationService.Show(
                "設定保存エラー",
                "DockablePane 共通設定の保存に失敗しました。\n" + ex.Message);
        }
    }

    #endregion

    #region ワークフロー

    public void Run(RoutePaneManager paneManager)
    {
        ArgumentNullException.ThrowIfNull(paneManager);

        _paneManager = paneManager;
        // A hidden pane ends the call before any log session is opened, although the pane manager
        // is still stored for later hides.
        if (!paneManager.IsShown())
            return;

        _currentContext = CommonLogContextFactory.Create(
            Uiapp.Application.VersionNumber,
            Uiapp.Application.Username);

        // This opens the usage-log session that RunRouting closes with EndCommand after a
        // successful route. A later Run replaces the session ID.
        _currentSessionID = _sessionLogService.BeginCommand(CommandName, _currentContext);

        LoadCircuits();
        // With no circuits there is nothing to pick, so the pane is hidden and the workflow stops
        // before specs are touched.
        if (Circuits.Count == 0)
        {
            _notificationService.Show("回路なし", "選択可能な回路がプロジェクト内に見つかりませんでした。");
            paneManager.Hide();
            return;
        }

        // Specs are loaded only on the first Run that finds circuits. Later runs keep the list and
        // the spec the user selected.
        if (Specs.Count == 0)
            LoadCircuitLayoutSpec();
        // Rated voltages are loaded into the service on every Run that reaches this point, before
        // the pick loop begins.
        _service.LoadAllRatedVoltages();

        BeginCircuitSelection();
    }

    private void BeginCircuitSelection()
    {
        // The pick loop runs through the dispatcher with a cancellation token, which lets
        // StopWorkflow end it through CancelExclusive.
        _externalEventDispatcher.EnqueueExclusive(PickOperationKey, PickCircuitFromModelView);
    }

    public void ExecuteRouting()
    {
        // Validation runs before queuing, so missing choices are reported right away and no
        // routing job is queued.
        if (!ValidateSelection())
            return;

        _externalEventDispatcher.EnqueueExclusive(RouteOperationKey, token =>
        {
            var routed = RunRouting();

            // Success sets the re-route label. Any failure, including a missing selection inside
            // RunRouting, restores the default label.
            RoutingButtonText = routed ? "角度を変えて再ルーティング" : "ルーティング";

            // After routing, the pick loop is queued again with plain Enqueue, but only if this
            // job was not cancelled and the pane is still shown, so the user can continue choosing
            // circuits.
            if (!token.IsCancellationRequested &&
                _paneManager?.IsShown() == true)
            {
                _externalEventDispatcher.Enqueue(BeginCircuitSelection);
            }
        });
    }

    public void StopWorkflow()
    {
        // This cancels the running exclusive job, such as the pick loop, and then hides the pane
        // if Run has stored a manager.
        _externalEventDispatcher.CancelExclusive();
        _paneManager?.Hide();
    }

    private bool RunRouting()
    {
        // Selections are checked again because this runs later inside the queued job, and the
        // cascading setters can null them after ValidateSelection. A missing choice returns false
        // without a notice.
        if (_selectedCircuit == null ||
            _selectedSpec == null ||
            _selectedRatedVoltage == null ||
            _selectedWiringMethod == null ||
            _selectedMaterial == null ||
            _selectedCurrentRating == null)
            return false;

        bool result;
        try
        {
            result = _service.Execute(
                _selectedCircuit.Id,
                _selectedSpec.ModelType,
                _isOutdoor,
                _selectedWiringMethod,
                _selectedMaterial,
                _selectedCurrentRating,
                _selectedRatedVoltage, _isRouteAllocationEnabled);
        }
        catch (Exception ex)
        {
            // The diagnostic text captures the choices that were in force when the service threw,
            // and the user then sees the exception message.
            SendErrorLog(ex, BuildInputDiagnosticInfo());
            _notificationService.Show("エラー", ex.Message);
            return false;
        }

        // A false result from the service counts as a failed route: the user is told, and the log
        // session is not ended.
        if (!result)
        {
            _notificationService.Show("失敗", "有効な回路パスが取得できませんでした。");
            return false;
        }

        string logDiagnosticInfo =
            $"配線方式={_selectedWiringMethod.ToDisplayString()} " +
            $"材質={_selectedMaterial.Value} " +
            $"定格電流={_selectedCurrentRating.ToDisplayString()}A " +
            $"定格電圧={_selectedRatedVoltage.ToDisplayString()} " +
            $"屋外={_isOutdoor} " +
            $"ルート割付={_isRouteAllocationEnabled}";

        // Only a successful route ends the log session, which records the spec's model type and
        // the chosen conditions.
        _sessionLogService.EndCommand(
            _currentSessionID,
            CommandName,
            _currentContext,
            _selectedSpec.ModelType.ToString(),
            logDiagnosticInfo);

        return result;
    }

    /// <summary>
    /// エラーログ送信 + 診断情報レジストリへの即時書き出し（T-003-3）
    /// </summary>
    private void SendErrorLog(Exception ex, string diagnosticInfo = null)
    {
        // Without a context, Run has not opened a session, so there is nothing to attach the error
        // to.
        if (_currentContext == null) return;
        try
        {
            // The async send runs on the thread pool while this thread waits at most three
            // seconds. On timeout Wait returns false and the caller continues.
            Task.Run(() => _sessionLogService.RecordAndFlushErrorAsync(
                    _currentSessionID, _currentContext, ex, "CircuitLayoutV2実行中",
                    diagnosticInfo: diagnosticInfo))
                .Wait(TimeSpan.FromSeconds(3));
        }
        catch
        {
            // ログ送信失敗はユーザー操作を止めない
        }
    }

    /// <summary>
    /// 現在のUI選択状態の概要を文字列化（T-003-3）
    /// </summary>
    private string BuildInputDiagnosticInfo()
    {
        // Null-conditional access lets this describe a partial selection. Each missing choice
        // leaves its value empty after the equals sign.
        return $"入力値[回路ID={_selectedCircuit?.Id}, 型式={_selectedSpec?.ModelType}, " +
               $"配線方式={_selectedWiringMethod?.ToDisplayString()}, 材質={_selectedMaterial?.Value}, " +
               $"定格電流={_selectedCurrentRating?.ToDisplayString()}A, 定格電圧={_selectedRatedVoltage?.ToDisplayString()}, " +
               $"屋外={_isOutdoor}, ルート割付={_isRouteAllocationEnabled}]";
    }

    /// <summary>
    /// Fields are checked in the order the pane is filled, and only the first missing group gets a
    /// notice. Wiring method, material and current rating share a single notice.
    /// </summary>
    private bool ValidateSelection()
    {
        if (_selectedCircuit == null)
        {
            _notificationService.Show("回路未選択", "回路を選択してください。");
            return false;
        }

        if (_selectedSpec == null)
        {
            _notificationService.Show("型式未選択", "型式を選択してください。");
            return false;
        }

        if (_selectedRatedVoltage == null)
        {
            _notificationService.Show("定格電圧未選択", "定格電圧を選択してください。");
            return false;
        }

        if (_selectedWiringMethod == null
            || _selectedMaterial == null
            || _selectedCurrentRating == null)
        {
            _notificationService.Show("条件未選択", "配線方式、材質、定格電流を選択してください。");
            return false;
        }

        return true;
    }
    #endregion

    #region データ取得

    private void LoadCircuits()
    {
        // The list is cleared and refilled, and the first circuit is selected so routing has a
        // default target before any pick.
        Circuits.Clear();

        foreach (var circuit in _service.GetAllCircuits())
        {
            Circuits.Add(circuit);
        }

        if (Circuits.Count > 0)
        {
            SelectedCircuit = Circuits[0];
        }
    }

    private void LoadCircuitLayoutSpec()
    {
        Specs.Clear();

        foreach (var spec in _service.GetAllSpecs())
        {
            Specs.Add(spec);
        }

        if (Specs.Count > 0)
        {
            // Selecting the first spec fires the whole option cascade through the SelectedSpec
            // setter.
            SelectedSpec = Specs[0];
        }
    }

    private void UpdateOptionsForSpec(CircuitLayoutSpecValueObject spec)
    {
        // Nulling the wiring method runs its setter's cascade, which empties materials and
        // ratings. The explicit clears cover the case where it was already null and the setter did
        // nothing.
        SelectedWiringMethod = null;
        WiringMethods.Clear();
        MaterialOptions.Clear();
        CurrentRatings.Clear();
        OnPropertyChanged(nameof(IsWiringMethodEnabled));

        if (spec == null) return;

        // Wiring methods are the keys of the spec's WiringSystems map, so their order follows that
        // map's enumeration order.
        foreach (var wiring in spec.WiringSystems.Keys)
        {
            WiringMethods.Add(wiring);
        }

        if (WiringMethods.Count > 0)
        {
            SelectedWiringMethod = WiringMethods[0];
        }
    }

    private void UpdateOutdoorParameterAvailability()
    {
        // With no spec the flag is forced to false. Otherwise the service decides what the current
        // value becomes for the new model type.
        IsOutdoor = SelectedSpec != null && _service.NormalizeOutdoorFlag(IsOutdoor, SelectedSpec.ModelType);
        OnPropertyChanged(nameof(IsOutdoorParameterEnabled));
    }

    private void UpdateRatedVoltageOptionsForSpec(CircuitLayoutSpecValueObject spec)
    {
        // The old selection is dropped and the list is emptied, then the first option for the new
        // model type is selected if any exist.
        SelectedRatedVoltage = null;
        RatedVoltages.Clear();

        if (spec == null)
        {
            OnPropertyChanged(nameof(IsRatedVoltageParameterEnabled));
            return;
        }

        foreach (var ratedVoltage in _service.GetRatedVoltageOptions(spec.ModelType))
        {
            RatedVoltages.Add(ratedVoltage);
        }

        if (RatedVoltages.Count > 0)
        {
            SelectedRatedVoltage = RatedVoltages[0];
        }

        OnPropertyChanged(nameof(IsRatedVoltageParameterEnabled));
    }

    private void UpdateMaterialsForWiring(WiringSystemValueObject wiringMethod)
    {
        SelectedMaterial = null;
        MaterialOptions.Clear();
        CurrentRatings.Clear();

        // Materials depend on both the spec and the wiring method. If either is missing, the lists
        // stay empty and SelectedMaterial stays null.
        if (wiringMethod == null || SelectedSpec == null) return;

        foreach (var material in SelectedSpec.GetMaterialsForWiringSystem(wiringMethod))
        {
            MaterialOptions.Add(material);
        }

        if (MaterialOptions.Count > 0)
        {
            SelectedMaterial = MaterialOptions[0];
        }
    }

    private void UpdateCurrentsForMaterial(MaterialValueObject material)
    {
        SelectedCurrentRating = null;
        CurrentRatings.Clear();

        // Current ratings depend on the spec, the wiring method and the material together, and are
        // looked up through the spec.
        if (material == null || SelectedWiringMethod == null || SelectedSpec == null) return;

        foreach (var currentRating in SelectedSpec.GetRatedCurrentsForMaterial(
                     SelectedWiringMethod,
                     material))
        {
            CurrentRatings.Add(currentRating);
        }

        if (CurrentRatings.Count > 0)
        {
            SelectedCurrentRating = CurrentRatings[0];
        }
    }
    #endregion

    #region PropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // CallerMemberName supplies the calling property's name. Computed properties are passed by
        // name explicitly from the Update methods.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
    

    #region 回路ピック
    
    private void PickCircuitFromModelView(CancellationToken token)
    {
        // Only circuits for which the service returns a path get an entry, keyed by circuit ID. A
        // later circuit with the same ID overwrites an earlier one.
        var paths = new System.Collections.Generic.Dictionary<ElementIdValueObject, CircuitPathValueObject>();
        foreach (var circuit in Circuits)
        {
            var path = _service.GetCircuitPath(circuit.Id);
            if (path != null)
            {
                paths[circuit.Id] = path;
            }
        }

        try
        {
            // The selector session receives the path map before the loop. The finally block ends
            // it on every exit, including cancellation and exceptions.
            _circuitSelector.BeginSession(paths);

            // Each pass waits for one pick, and the loop continues until the token is cancelled or
            // the selector returns null.
            while (!token.IsCancellationRequested)
            {
                var picked = _circuitSelector.SelectCircuit();
                // A null pick with cancellation requested returns quietly. A null pick without
                // cancellation hides the pane, which ends the workflow.
                if (picked == null)
                {
                    if (token.IsCancellationRequested) return;
                    _paneManager?.Hide();
                    return;
                }

                // The matching instance already in Circuits is preferred so the selection is an
                // item of the bound list. The picked object is used only when no item equals it.
                var match = Circuits.FirstOrDefault(c => c.Equals(picked));
                SelectedCircuit = match ?? picked;
            }
        }
        finally
        {
            _circuitSelector.EndSession();
        }
    }
    #endregion
}
