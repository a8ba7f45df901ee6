/*
 * Drives a seismic check screen for one selected busduct in the Revit document. The constructor
 * builds every application service from ObteRo.Utils.RevitApi.Doc and Uidoc, except the busduct
 * service, and loads the support structure definitions and their defaults. Initialize and
 * Recalculate read the busduct and the project parameters, derive any missing seismic intensities,
 * compute allowable support spans, evaluate the target scope, cache loads from adjacent systems
 * and queue span and strength coloring. Editing a seismic coefficient re-parses cached value
 * objects, queues a project-parameter write and recolors. Support operations run as exclusive
 * dispatcher jobs tracked by one selected-operation field, and messages collect in a notification
 * queue that is flushed to RequestNotify.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using ObteRo.Application.Busduct;
using ObteRo.Application.ProjectInfo;
using ObteRo.Application.UnitOfWork;
using ObteRo.Application.Support;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Exception;
using ObteRo.Domain.Support;
using ObteRo.Domain.ProjectInfo;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Busduct;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Level;
using ObteRo.Infrastructure.ProjectInfo;
using ObteRo.Infrastructure.Support;
using ObteRo.Infrastructure.UnitOfWork;
using SupportPart = ObteRo.Infrastructure.SupportPart;
using ObteRo.ExternalEvents;
using ObteRo.Utils;
using ObteRo.Application.Seismic;
using ObteRo.Domain.Instance;
using ObteRo.Domain.SupportPart;
using ObteRo.Domain.Ceiling;
using ObteRo.Domain.SystemComponent;
using System.Linq;
using System.Windows;
using ObteRo.Infrastructure.Seismic;

namespace ObteRo.ViewModel.SeismicCheck
{
    /// <summary>
    /// Disposal is two-phase: Dispose only requests it and queues a color restore, and
    /// CompleteDispose releases the dispatcher once that queued work has run.
    /// </summary>
    public sealed class SeismicCheckViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The only collaborator that callers can supply; every other service is built inside the
        /// main constructor.
        /// </summary>
        private readonly SeismicBusductApplicationService _busductService;
        private readonly SeismicProjectParameterApplicationService _projectParameterService;
        private readonly SeismicProjectParameterDisplayApplicationService _displayService;
        private readonly IExternalEventDispatcher _externalEventDispatcher;
        private readonly SeismicIntensityCalculationApplicationService _seismicCalculationService;
        private readonly SeismicAllowableSupportSpanCalculationApplicationService _supportSpanService;
        private readonly ISeismicSupportSpanEvaluationApplicationService _supportSpanEvaluationService;
        private readonly SeismicSupportSpanColoringApplicationService _supportSpanColoringService;
        private readonly SupportStrengthCalculationApplicationService _supportStrengthCalculationService;
        private readonly SeismicSupportStrengthColoringApplicationService _supportStrengthColoringService;
        private readonly SeismicSupportPlacementPreparationApplicationService _supportPlacementPreparationService;
        private readonly SeismicSupportPlacementExecutionApplicationService _supportPlacementExecutionService;
        private readonly SeismicSupportHighlightApplicationService _supportHighlightService;
        private readonly SeismicSupportFreePlacementApplicationService _supportFreePlacementService;
        private readonly IBusductSectionDimensionSelector _busductSectionDimensionSelector;
        private readonly SupportStructureDefinitionApplicationService _supportStructureDefinitionService;
        private readonly SupportStructureDefaultSelectionApplicationService _supportStructureDefaultSelectionService;
        /// <summary>
        /// Decides which components of the selected system are in placement scope; every support
        /// operation checks its decision before it runs.
        /// </summary>
        private readonly ISeismicTargetScopeEvaluationApplicationService _targetScopeService;
        private readonly AdjacentSystemLoadCalculationApplicationService _adjacentSystemLoadService;
        private readonly SeismicSupportAdjustmentApplicationService _supportAdjustmentService;
        private readonly SeismicSupportCombinationApplicationService _supportCombinationService;
        private readonly SeismicSupportTypeChangeApplicationService _supportTypeChangeService;
        private readonly ISeismicSupportVerticalSteelAdjustmentApplicationService _supportVerticalSteelAdjustmentService;
        /// <summary>
        /// Normalizes typed numeric text and reports non-positive input for UpdateNumericField and
        /// UpdatePlacementIntervalField.
        /// </summary>
        private readonly SeismicInputNormalizer _inputNormalizer;
        /// <summary>
        /// Collects messages while a sequence runs so Initialize and Recalculate can show them
        /// together with one Flush.
        /// </summary>
        private readonly NotificationQueue _notificationQueue;
        /// <summary>
        /// Support structure definitions keyed by support type, case-insensitive; the source of
        /// SupportFields when a support image is selected.
        /// </summary>
        private readonly IReadOnlyDictionary<string, SupportStructureDefinitionValueObject> _supportStructureDefinitions;
        /// <summary>
        /// Option chosen for each field label of the current support type; cleared and rebuilt
        /// whenever the support type changes.
        /// </summary>
        private readonly Dictionary<string, string> _selectedSupportFieldOptions;
        /// <summary>
        /// Remembered field selections per support type, so returning to a type restores what the
        /// user picked there before.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _supportTypeSelections;
        /// <summary>
        /// Default field selections per support type, used when nothing was remembered or the
        /// remembered option no longer exists.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _supportTypeDefaultSelections;
        /// <summary>
        /// Set by CompleteDispose once the dispatcher has been disposed.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Set as soon as Dispose starts, so a second Dispose call returns while the queued restore
        /// is still pending.
        /// </summary>
        private bool _disposeRequested;
        /// <summary>
        /// Busduct read by the last successful Initialize or Recalculate; null means span
        /// calculation, coloring and support operations have nothing to act on.
        /// </summary>
        private SeismicBusductEntity? _currentBusduct;
        /// <summary>
        /// Ini defaults loaded lazily by GetDefaultParameters; it stays null after a failed load,
        /// so the next call tries again.
        /// </summary>
        private SeismicProjectParameterValuesValueObject? _defaultParameters;
        /// <summary>
        /// While true, the class and location setters skip
        /// RecalculateSeismicIntensitiesFromClassOrLocation; set around bulk assignments from the
        /// busduct or project parameters.
        /// </summary>
        private bool _suppressSeismicRecalculation;
        /// <summary>
        /// Set by ApplyProjectParameters when the display service left the standard intensity to be
        /// computed here; ApplyCalculatedSeismicIntensitiesIfNeeded acts on it and clears it once a
        /// value is derived.
        /// </summary>
        private bool _needsStandardCalculation;
        private bool _needsHorizontalCalculation;
        private bool _needsVerticalCalculation;
        /// <summary>
        /// Extra loads from other systems per support element id, refreshed after scope evaluation
        /// and after support operations; empty when the calculation failed.
        /// </summary>
        private IReadOnlyDictionary<ElementIdValueObject, AdditionalSystemsLoadValueObject> _cachedAdditionalLoads
            = new Dictionary<ElementIdValueObject, AdditionalSystemsLoadValueObject>();

        /// <summary>
        /// Builds the default busduct service over repositories for the active Revit document and
        /// applies no project parameters.
        /// </summary>
        public SeismicCheckViewModel()
            : this(
                new SeismicBusductApplicationService(
                    new SeismicBusductRepository(
                        ObteRo.Utils.RevitApi.Doc,
                        new ConnectorRepository(ObteRo.Utils.RevitApi.Doc)
                    ),
                    new LevelRepository(ObteRo.Utils.RevitApi.Doc)
                )
            )
        {
        }

        /// <summary>
        /// Same default busduct service, then applies the given project parameters at the end of
        /// construction.
        /// </summary>
        public SeismicCheckViewModel(SeismicProjectParameterValuesValueObject projectParameters)
            : this(
                new SeismicBusductApplicationService(
                    new SeismicBusductRepository(
                        ObteRo.Utils.RevitApi.Doc,
                        new ConnectorRepository(ObteRo.Utils.RevitApi.Doc)
                    ),
                    new LevelRepository(ObteRo.Utils.RevitApi.Doc)
                ),
                projectParameters
            )
        {
        }

        public SeismicCheckViewModel(SeismicBusductApplicationService service)
            : this(service, projectParameters: null)
        {
        }

        /// <summary>
        /// Main constructor; a null service throws ArgumentNullException before any other
        /// collaborator is built.
        /// </summary>
        public SeismicCheckViewModel(SeismicBusductApplicationService service, SeismicProjectParameterValuesValueObject? projectParameters)
        {
            ArgumentNullException.ThrowIfNull(service);

            _busductService = service;
            // Everything from here on is built from RevitApi.Doc or Uidoc inside this constructor
            // rather than passed in.
            _projectParameterService = new SeismicProjectParameterApplicationService(
                new SeismicProjectParameterRepository(
                    ObteRo.Utils.RevitApi.Doc)
            );
            _displayService = new SeismicProjectParameterDisplayApplicationService();
            _externalEventDispatcher = new RevitExternalEventDispatcher();
            _seismicCalculationService = new SeismicIntensityCalculationApplicationService();
            _supportSpanService = new SeismicAllowableSupportSpanCalculationApplicationService(
                new BusductSizeDefinitionRepository(),
                new SteelDefinitionRepository());
            // One connector repository instance is shared by the span, placement-path,
            // system-component and adjacent-load repositories created below.
            var connectorRepository = new ConnectorRepository(ObteRo.Utils.RevitApi.Doc);
            // Shared by the adjustment, span evaluation, span coloring and adjacent-load services,
            // so they all read support spans through the same repository object.
            var supportSpanSystemRepository = new SeismicSupportSpanSystemRepository(
                ObteRo.Utils.RevitApi.Doc,
                connectorRepository,
                new SupportComponentGroupingDomainService());
            _supportAdjustmentService = new SeismicSupportAdjustmentApplicationService(
                new SeismicSupportAdjustmentSelector(
                    ObteRo.Utils.RevitApi.Uidoc,
                    ObteRo.Utils.RevitApi.Doc),
                new SeismicSupportAdjustmentRepository(
                    ObteRo.Utils.RevitApi.Doc),
                supportSpanSystemRepository);
            _supportCombinationService = new SeismicSupportCombinationApplicationService(
                new SeismicSupportCombinationSelector(
                    ObteRo.Utils.RevitApi.Uidoc,
                    ObteRo.Utils.RevitApi.Doc),
                new SeismicSupportCombinationRepository(
                    ObteRo.Utils.RevitApi.Doc));
            _supportTypeChangeService = new SeismicSupportTypeChangeApplicationService(
                new SeismicSupportTypeChangeSelector(
                    ObteRo.Utils.RevitApi.Uidoc,
                    ObteRo.Utils.RevitApi.Doc),
                new SeismicSupportTypeChangeRepository(
                    ObteRo.Utils.RevitApi.Doc,
                    new SupportPart.SteelSizeDefinitionRepository(),
                    new BoltSizeDefinitionRepository()));
            // This service is also handed to the free placement service and is called directly by
            // PlaceSupport and AdjustVerticalSteelLength.
            _supportVerticalSteelAdjustmentService = new SeismicSupportVerticalSteelAdjustmentApplicationService(
                new SeismicSupportVerticalSteelAdjustmentRepository(
                    ObteRo.Utils.RevitApi.Doc),
                new CeilingDomainService(),
                new RevitUnitOfWork(
                    ObteRo.Utils.RevitApi.Doc));
            // Two separate color repository instances: the first goes to span coloring and the
            // second to strength coloring.
            var supportSpanComponentColorRepositoryForColoring = new SupportSpanComponentColorRepository(ObteRo.Utils.RevitApi.Doc);
            var supportSpanComponentColorRepositoryForStrength = new SupportSpanComponentColorRepository(ObteRo.Utils.RevitApi.Doc);
            _supportSpanEvaluationService = new SeismicSupportSpanEvaluationApplicationService(
                supportSpanSystemRepository,
                new SupportSpanCalculationDomainService());
            _supportSpanColoringService = new SeismicSupportSpanColoringApplicationService(
                supportSpanSystemRepository,
                supportSpanComponentColorRepositoryForColoring,
                new RevitUnitOfWork(
                    ObteRo.Utils.RevitApi.Doc),
                new SupportSpanColoringDomainService());
            var supportPlacementPathRepository = new SeismicSupportPlacementPathRepository(
                    ObteRo.Utils.RevitApi.Doc,
                    connectorRepository);
            var supportPlacementRepository = new SeismicSupportPlacementRepository(
                    ObteRo.Utils.RevitApi.Doc,
                    new SupportPart.SteelSizeDefinitionRepository(),
                    new BoltSizeDefinitionRepository());
            // Used both by the highlight service and by strength coloring.
            var supportMemberRepositoryForHighlight = new SupportMemberRepository(ObteRo.Utils.RevitApi.Doc);
            var seismicSystemComponentRepository = new SeismicSystemComponentRepository(
                    ObteRo.Utils.RevitApi.Doc,
                    connectorRepository);
            _supportPlacementPreparationService = new SeismicSupportPlacementPreparationApplicationService(
                supportPlacementPathRepository,
                seismicSystemComponentRepository);
            _supportPlacementExecutionService = new SeismicSupportPlacementExecutionApplicationService(
                supportPlacementRepository);
            _supportHighlightService = new SeismicSupportHighlightApplicationService(
                supportMemberRepositoryForHighlight,
                new SupportSpanComponentColorRepository(ObteRo.Utils.RevitApi.Doc),
                new RevitUnitOfWork(ObteRo.Utils.RevitApi.Doc));
            // Shared by free placement and by interval placement execution in PlaceSupport.
            _busductSectionDimensionSelector = new BusductSectionDimensionSelector(ObteRo.Utils.RevitApi.Doc);
            var freePlacementPickSelector = new SeismicSupportPlacementPointSelector(
                ObteRo.Utils.RevitApi.Uidoc);
            // Support repository built over the placement repository, used by the free placement
            // service.
            ISupportRepository supportRepository = new SupportRepository(supportPlacementRepository);
            _supportFreePlacementService = new SeismicSupportFreePlacementApplicationService(
                freePlacementPickSelector,
                supportRepository,
                _busductSectionDimensionSelector,
                _supportVerticalSteelAdjustmentService);
            var hangerSupportStrengthCalculationApplicationService = new HangerSupportStrengthCalculationApplicationService(
                new HangerSupportStrengthParameterRepository(
                    ObteRo.Utils.RevitApi.Doc,
                    new SupportPart.SteelSizeDefinitionRepository(),
                    new SteelDefinitionRepository(),
                    new BoltSizeDefinitionRepository(),
                    new SupportPart.BoltDefinitionRepository()));
            var seismicCeilingSupportStrengthCalculationApplicationService = new SeismicCeilingSupportStrengthCalculationApplicationService(
                new SeismicCeilingSupportStrengthParameterRepository(
                    ObteRo.Utils.RevitApi.Doc, 
                    new SupportPart.SteelSizeDefinitionRepository(), 
                    new SteelDefinitionRepository()));
            // One strength calculator per support type; the aggregate service receives both a
            // hanger and a ceiling variant.
            ISupportTypeStrengthCalculationApplicationService[] supportTypeStrengthCalculationApplicationServices =
            {
                hangerSupportStrengthCalculationApplicationService,
                seismicCeilingSupportStrengthCalculationApplicationService
            };
            _supportStrengthCalculationService = new SupportStrengthCalculationApplicationService(
                supportTypeStrengthCalculationApplicationServices);
            var supportStrengthColoringDomainService = new SupportStrengthColoringDomainService();
            _supportStrengthColoringService = new SeismicSupportStrengthColoringApplicationService(
                supportStrengthColoringDomainService,
                supportMemberRepositoryForHighlight,
                supportSpanComponentColorRepositoryForStrength,
                new RevitUnitOfWork(
                    ObteRo.Utils.RevitApi.Doc));

            // A second system component repository instance, used only by scope evaluation.
            var seismicSystemComponentRepositoryForScope = new SeismicSystemComponentRepository(
                ObteRo.Utils.RevitApi.Doc,
                connectorRepository);
            var scopeEvaluationDomainService = new SeismicTargetScopeEvaluationDomainService();
            _targetScopeService = new SeismicTargetScopeEvaluationApplicationService(
                seismicSystemComponentRepositoryForScope,
                scopeEvaluationDomainService);

            // Built after the scope and span evaluation services because it receives both of them.
            _adjacentSystemLoadService = new AdjacentSystemLoadCalculationApplicationService(
                supportSpanSystemRepository,
                new AdjacentSystemComponentRepository(ObteRo.Utils.RevitApi.Doc),
                new SeismicBusductRepository(
                    ObteRo.Utils.RevitApi.Doc,
                    connectorRepository),
                _targetScopeService,
                _supportSpanEvaluationService);

            _supportStructureDefinitionService = new SupportStructureDefinitionApplicationService(
                new SupportStructureDefinitionRepository());
            _supportStructureDefaultSelectionService = new SupportStructureDefaultSelectionApplicationService();
            _inputNormalizer = new SeismicInputNormalizer();
            _notificationQueue = new NotificationQueue();
            // All seismic classes in enum declaration order are offered in the UI.
            var seismicClasses = (SeismicClassEnum[])Enum.GetValues(typeof(SeismicClassEnum));
            SeismicClasses = new ObservableCollection<SeismicClassEnum>(seismicClasses);
            var installationLocations = (InstallationLocationEnum[])Enum.GetValues(typeof(InstallationLocationEnum));
            InstallationLocations = new ObservableCollection<InstallationLocationEnum>(installationLocations);
            // The first enum value becomes the initial class; the Count check only guards an enum
            // with no members.
            _selectedSeismicClass = SeismicClasses.Count > 0
                ? SeismicClasses[0]
                : default;
            SupportFields = new ObservableCollection<SupportStructureFieldDefinitionValueObject>();
            // Field labels compare case-insensitively, so lookups in the three selection
            // dictionaries do not depend on letter case.
            _selectedSupportFieldOptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _supportTypeSelections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // Definitions are loaded once here; the defaults are derived from that same list.
            IReadOnlyList<SupportStructureDefinitionValueObject> supportStructureDefinitions = _supportStructureDefinitionService.LoadAll();
            _supportTypeDefaultSelections = _supportStructureDefaultSelectionService.LoadDefaults(supportStructureDefinitions);
            // ToDictionary throws ArgumentException if two definitions share a SupportType that
            // differs only in letter case.
            _supportStructureDefinitions = supportStructureDefinitions.ToDictionary(
                definition => definition.SupportType,
                StringComparer.OrdinalIgnoreCase);

            // Applied last, because ApplyProjectParameters uses the services, dictionaries and
            // notification queue built above.
            if (projectParameters != null)
            {
                ApplyProjectParameters(projectParameters);
            }
        }

        public ObservableCollection<SeismicClassEnum> SeismicClasses { get; }
        /// <summary>
        /// Changing the class writes it to the project parameters, re-derives intensities unless
        /// suppressed, and clears every edited flag.
        /// </summary>
        public SeismicClassEnum SelectedSeismicClass
        {
            get => _selectedSeismicClass;
            set
            {
                if (value == _selectedSeismicClass)
                {
                    return;
                }

                _selectedSeismicClass = value;
                // The write is queued on the dispatcher, so it does not happen inside this setter.
                QueueProjectParameterUpdate(() => _projectParameterService.UpdateSeismicClass(value), "耐震クラスの更新に失敗しました。");
                // Suppressed while ApplyBusductInfo or ApplyProjectParameters assigns values in
                // bulk; the caller then derives intensities itself.
                if (!_suppressSeismicRecalculation)
                {
                    RecalculateSeismicIntensitiesFromClassOrLocation();
                }
                ResetEditedStates();
                OnPropertyChanged();
            }
        }
        public ObservableCollection<InstallationLocationEnum> InstallationLocations { get; }
        public ObservableCollection<SupportStructureFieldDefinitionValueObject> SupportFields { get; }
        public IReadOnlyDictionary<string, string> SelectedSupportFieldOptions => _selectedSupportFieldOptions;
        public SeismicTargetScopeResultValueObject? TargetScopeResult { get; private set; }
        /// <summary>
        /// Unlike the class, a location change is not written to the project parameters; it only
        /// drives re-derivation of the intensities.
        /// </summary>
        public InstallationLocationEnum? SelectedInstallationLocation
        {
            get => _selectedInstallationLocation;
            set
            {
                if (value == _selectedInstallationLocation)
                {
                    return;
                }

                _selectedInstallationLocation = value;
                if (!_suppressSeismicRecalculation)
                {
                    RecalculateSeismicIntensitiesFromClassOrLocation();
                }
                ResetEditedStates();
                OnPropertyChanged();
            }
        }
        // レイアウト情報（横方向・縦方向）
        public DirectionEnum? LayoutDirection
        {
            get => _layoutDirection;
            set
            {
                if (value == _layoutDirection)
                {
                    return;
                }

                _layoutDirection = value;
                OnPropertyChanged();
            }
        }

        // バスダクトの種類（モデル）
        public BusductModelEnum? BusductType
        {
            get => _busductType;
            set
            {
                if (value == _busductType)
                {
                    return;
                }

                _busductType = value;
                OnPropertyChanged();
            }
        }

        // 工法情報（配線体系）
        public WiringSystemEnum? BusductWiringMethod
        {
            get => _busductWiringMethod;
            set
            {
                if (value == _busductWiringMethod)
                {
                    return;
                }

                _busductWiringMethod = value;
                OnPropertyChanged();
            }
        }

        // 材質
        public MaterialEnum? BusductMaterial
        {
            get => _busductMaterial;
            set
            {
                if (value == _busductMaterial)
                {
                    return;
                }

                _busductMaterial = value;
                OnPropertyChanged();
            }
        }

        // 定格電流
        public string BusductRatedCurrent
        {
            get => _busductRatedCurrent;
            set
            {
                if (value == _busductRatedCurrent)
                {
                    return;
                }

                _busductRatedCurrent = value;
                OnPropertyChanged();
            }
        }

        // 質量 (kg/m)
        public string BusductUnitWeight
        {
            get => _busductUnitWeight;
            set
            {
                if (value == _busductUnitWeight)
                {
                    return;
                }

                _busductUnitWeight = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Reads the busduct for the given element id, fills the screen, derives missing
        /// intensities, computes spans, evaluates scope and queues coloring; on a domain or
        /// invalid-operation failure it clears the screen, notifies and rethrows.
        /// </summary>
        public void Initialize(int selectedElementId)
        {
            // Marks that the user was already notified, so the catch below does not show a second
            // message for the same failure.
            var handled = false;
            try
            {
                var (busduct, installationLocation, hasInstallationLocation) = _busductService.GetSelectedBusductInfo(selectedElementId);

                if (busduct == null)
                {
                    const string message = "選択したバスダクトの情報を取得できませんでした。";
                    ClearBusductInfo();
                    RequestNotify?.Invoke(message, "エラー", MessageBoxImage.Warning);
                    handled = true;
                    // Thrown after the notification so the caller still sees the failure; the
                    // catch clears the screen again and rethrows without notifying twice.
                    throw new InvalidOperationException(message);
                }

                // Suppression keeps the SelectedInstallationLocation assignment in
                // ApplyBusductInfo from re-deriving intensities before the busduct is fully
                // applied.
                _suppressSeismicRecalculation = true;
                try
                {
                    ApplyBusductInfo(busduct, installationLocation);
                }
                finally
                {
                    _suppressSeismicRecalculation = false;
                }

                // Needs the installation location applied above, because it derives missing values
                // from class and location.
                ApplyCalculatedSeismicIntensitiesIfNeeded();
                // Runs after the busduct and the intensities are in place, since the spans depend
                // on both.
                RecalculateAllowableSpans();
                // Must come before coloring: ApplySeismicCheckColors returns early while
                // TargetScopeResult is null.
                EvaluateTargetScope(selectedElementId);
                ApplySeismicCheckColors();
                // Shows everything queued by the steps above in one pass.
                _notificationQueue.Flush(RequestNotify);

                // A missing level above the busduct is only a warning; the check carries on with
                // no installation location.
                if (!hasInstallationLocation)
                {
                    RequestNotify?.Invoke(
                        "選択したバスダクトの直上のレベルが存在しないため、布設場所を判定できませんでした。",
                        "警告",
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex) when (ex is DomainException or InvalidOperationException)
            {
                ClearBusductInfo();
                if (!handled)
                {
                    RequestNotify?.Invoke(ex.Message, "エラー", MessageBoxImage.Warning);
                }
                throw;
            }
        }

        /// <summary>
        /// Copies the busduct attributes into the display properties; _currentBusduct is assigned
        /// last, after every attribute was read.
        /// </summary>
        private void ApplyBusductInfo(SeismicBusductEntity busduct, InstallationLocationEnum? installationLocation)
        {
            LayoutDirection = busduct.LayoutDirection!.Value;
            SelectedInstallationLocation = installationLocation;
            BusductType = busduct.Model!.Value;
            BusductWiringMethod = busduct.WiringSystem!.Value;
            BusductMaterial = busduct.Material!.Value;
            // The rated current is cast to int before formatting, e.g. 800.0 becomes "800" and
            // 630.7 becomes "630".
            BusductRatedCurrent = ((int)busduct.RatedCurrent!.Value).ToString(CultureInfo.CurrentCulture);
            // The "0.##" format rounds to at most two decimals, e.g. 12.345 shows as "12.35" and
            // 12.0 as "12".
            BusductUnitWeight = busduct.UnitWeight!.Value.ToString("0.##", CultureInfo.CurrentCulture);
            _currentBusduct = busduct;
        }

        /// <summary>
        /// Resets busduct data, spans and scope; the seismic coefficient strings are left as they
        /// are.
        /// </summary>
        private void ClearBusductInfo()
        {
            LayoutDirection = null;
            SelectedInstallationLocation = null;
            BusductType = null;
            BusductWiringMethod = null;
            BusductMaterial = null;
            BusductRatedCurrent = string.Empty;
            BusductUnitWeight = string.Empty;
            _currentBusduct = null;
            ClearAllowableSpans();
            TargetScopeResult = null;
        }

        /// <summary>
        /// Stores the scope result first, then refreshes the adjacent-load cache for the same
        /// busduct id.
        /// </summary>
        private void EvaluateTargetScope(int selectedElementId)
        {
            var elementIdValueObject = new ElementIdValueObject(selectedElementId);
            var result = _targetScopeService.EvaluateScope(elementIdValueObject);
            TargetScopeResult = result;
            UpdateAdditionalLoadsCache(elementIdValueObject);
        }

        /// <summary>
        /// Any failure leaves an empty map, so strength checks go on with the selected system's own
        /// loads and an error is queued.
        /// </summary>
        private void UpdateAdditionalLoadsCache(ElementIdValueObject busductId)
        {
            try
            {
                _cachedAdditionalLoads = _adjacentSystemLoadService.CalculateAdditionalLoads(busductId);
            }
            catch (Exception)
            {
                _cachedAdditionalLoads = new Dictionary<ElementIdValueObject, AdditionalSystemsLoadValueObject>();
                NotifyUpdateError("他系統の荷重が算出できませんでした。選択系統の荷重のみ考慮して強度判定を行います。");
            }
        }

        /// <summary>
        /// Queues span and strength coloring for the current busduct; the optional onSuccess runs
        /// only when both steps complete without an exception.
        /// </summary>
        private void ApplySeismicCheckColors(Action? onSuccess = null)
        {
            // Without a busduct or scope result there is nothing to color, and no work is queued.
            if (_currentBusduct == null || TargetScopeResult == null)
            {
                return;
            }

            // The values are copied into locals so the queued action uses the state at queue time,
            // not whatever the fields hold when it runs.
            var selectedBusductId = _currentBusduct.ElementId;
            var targetScopeResult = TargetScopeResult;
            var allowableLsx = AllowableSpacingHorizontal;
            var allowableLsy = AllowableSpacingVertical;
            var currentBusduct = _currentBusduct;

            _externalEventDispatcher.Enqueue(() =>
            {
                try
                {
                    ApplySupportSpanAndStrengthColors(
                        selectedBusductId,
                        targetScopeResult,
                        allowableLsx,
                        allowableLsy,
                        currentBusduct,
                        onSuccess);
                }
                catch (Exception ex)
                {
                    // Catches failures of the span coloring step, which
                    // ApplySupportSpanAndStrengthColors lets through.
                    NotifyUpdateError($"耐震検討の色付けに失敗しました。\n{ex.Message}");
                }
            });
        }

        /// <summary>
        /// Recomputes support spans and applies only strength colors; span colors are not touched.
        /// </summary>
        private void ApplySupportStrengthColors()
        {
            if (_currentBusduct == null || TargetScopeResult == null)
            {
                return;
            }

            var selectedBusductId = _currentBusduct.ElementId;
            var targetScopeResult = TargetScopeResult;
            var currentBusduct = _currentBusduct;

            _externalEventDispatcher.Enqueue(() =>
            {
                try
                {
                    var supportSpanResults = _supportSpanEvaluationService.CalculateSupportSpans(selectedBusductId, targetScopeResult);

                    ApplySupportMemberColorsByStrength(
                        currentBusduct,
                        targetScopeResult,
                        supportSpanResults);
                }
                catch (Exception ex)
                {
                    // Any failure resets strength colors before the error is queued.
                    RestoreSupportMemberColorsByStrength();
                    NotifyUpdateError($"支持材強度の色付けに失敗しました。\n{ex.Message}");
                }
            });
        }

        /// <summary>
        /// Runs span coloring, then strength coloring on the same span results; a span-coloring
        /// exception reaches the caller, while a strength failure is contained here.
        /// </summary>
        private void ApplySupportSpanAndStrengthColors(
            ElementIdValueObject selectedBusductId,
            SeismicTargetScopeResultValueObject targetScopeResult,
            double? allowableLsx,
            double? allowableLsy,
            SeismicBusductEntity currentBusduct,
            Action? onAllSucceeded = null)
        {
            // The span results are computed once and reused by both coloring steps.
            var supportSpanResults = _supportSpanEvaluationService.CalculateSupportSpans(selectedBusductId, targetScopeResult);
            ApplyComponentColorsBySupportSpan(
                selectedBusductId,
                targetScopeResult,
                allowableLsx,
                allowableLsy,
                supportSpanResults);

            try
            {
                ApplySupportMemberColorsByStrength(
                    currentBusduct,
                    targetScopeResult,
                    supportSpanResults);

                // Reached only if strength coloring did not throw, so callers can attach a
                // completion message.
                onAllSucceeded?.Invoke();
            }
            catch (Exception ex)
            {
                // Only strength colors are restored; the span colors applied above stay in place,
                // as the message says.
                RestoreSupportMemberColorsByStrength();
                NotifyUpdateError($"支持材強度の色付けに失敗しました。支持間隔の色付け結果は維持します。\n{ex.Message}");
            }
        }

        /// <summary>
        /// Builds the per-step callback passed to the interactive support loops; returns null when
        /// any input is missing, in which case the loops get no callback.
        /// </summary>
        private Action? BuildSeismicCheckColorRefreshAction(
            ElementIdValueObject busductId,
            SeismicTargetScopeResultValueObject targetScopeResult,
            double? allowableLsx,
            double? allowableLsy,
            SeismicBusductEntity currentBusduct)
        {
            if (busductId == null || targetScopeResult == null || currentBusduct == null)
            {
                return null;
            }

            // The action calls the coloring directly instead of queueing it, and keeps the spans
            // and busduct captured at build time for every step it runs.
            return () =>
            {
                try
                {
                    // The load cache is refreshed first because each step may have changed
                    // supports, and strength coloring reads this cache.
                    UpdateAdditionalLoadsCache(busductId);
                    ApplySupportSpanAndStrengthColors(
                        busductId,
                        targetScopeResult,
                        allowableLsx,
                        allowableLsy,
                        currentBusduct);
                }
                catch (Exception ex)
                {
                    NotifyUpdateError($"耐震検討の色付けに失敗しました。\n{ex.Message}");
                }
            };
        }

        private void ApplyComponentColorsBySupportSpan(
            ElementIdValueObject selectedBusductId,
            SeismicTargetScopeResultValueObject targetScopeResult,
            double? allowableLsx,
            double? allowableLsy,
            IReadOnlyList<SupportSpanCalculationResultValueObject> supportSpanResults)
        {
            _supportSpanColoringService.ApplyComponentColorsBySupportSpan(
                selectedBusductId,
                targetScopeResult,
                allowableLsx,
                allowableLsy,
                supportSpanResults);
        }

        /// <summary>
        /// Computes hanger and ceiling strength decisions for each support in the target spans and
        /// colors them, gathering failures per support id instead of stopping at the first one.
        /// </summary>
        private void ApplySupportMemberColorsByStrength(
            SeismicBusductEntity? currentBusduct,
            SeismicTargetScopeResultValueObject targetScopeResult,
            IReadOnlyList<SupportSpanCalculationResultValueObject> supportSpanResults)
        {
            // With no busduct no decisions can be computed, so strength colors are reset instead.
            if (currentBusduct == null)
            {
                RestoreSupportMemberColorsByStrength();
                return;
            }

            // Either coefficient is null when its text did not parse into a valid value object;
            // the calculation service receives the null.
            var verticalSeismicCoefficient = ResolveVerticalSeismicCoefficientForSupportStrengthCalculation();
            var horizontalSeismicCoefficient = ResolveHorizontalSeismicCoefficientForSupportStrengthCalculation();

            var targetSupportSpans = _supportStrengthColoringService.SelectTargetSupportSpanResults(
                targetScopeResult,
                supportSpanResults);

            // Reads the cache once, so every support in this pass uses the same load map.
            var additionalLoads = _cachedAdditionalLoads;
            // Arm loads of the selected system per support id, built from the same target spans.
            var armLoads = _supportStrengthCalculationService.BuildSelectedSystemArmLoads(
                targetSupportSpans, currentBusduct);

            var successfulSupportSpans = new List<SupportSpanCalculationResultValueObject>();
            var decisionsBySupportId = new Dictionary<ElementIdValueObject, (SupportStrengthDecisionValueObject HangerDecision, SupportStrengthDecisionValueObject CeilingDecision)>();
            var failedSupportIds = new HashSet<ElementIdValueObject>();
            var handledSupportIds = new HashSet<ElementIdValueObject>();

            for (var i = 0; i < targetSupportSpans.Count; i++)
            {
                var supportSpan = targetSupportSpans[i];
                // A support shared by two adjacent spans is evaluated only on its first span;
                // later spans are added to the successful list without a new decision.
                if (!handledSupportIds.Add(supportSpan.SupportElementId))
                {
                    // avoid double attribute since supports may exist in adjacent support spans.
                    successfulSupportSpans.Add(supportSpan);
                    continue;
                }

                try
                {
                    var calculationTarget = SupportStrengthCalculationTargetValueObject.CreateFromSupportSpanResult(supportSpan);
                    // A support with no entry in the cache gets a null additional load.
                    AdditionalSystemsLoadValueObject? additionalLoad = additionalLoads.TryGetValue(supportSpan.SupportElementId, out var load) ? load : null;
                    armLoads.TryGetValue(supportSpan.SupportElementId, out var armLoad);
                    // Both loads present are added together; if only one exists it is used as is;
                    // if neither exists the combined load is null.
                    AdditionalSystemsLoadValueObject? combinedLoad = additionalLoad is not null && armLoad is not null
                        ? additionalLoad.Add(armLoad)
                        : additionalLoad ?? armLoad;
                    var (hangerDecision, ceilingDecision) = _supportStrengthCalculationService.EvaluateMemberStrengthDecisionsForColoring(
                        calculationTarget,
                        currentBusduct,
                        horizontalSeismicCoefficient,
                        verticalSeismicCoefficient,
                        combinedLoad);
                    // Indexing overwrites, but with the duplicate check above each support id is
                    // written at most once.
                    decisionsBySupportId[supportSpan.SupportElementId] = (hangerDecision, ceilingDecision);
                    successfulSupportSpans.Add(supportSpan);
                }
                catch (Exception)
                {
                    // One support's failure does not stop the others; its id is collected for the
                    // message below.
                    failedSupportIds.Add(supportSpan.SupportElementId);
                }
            }

            // The coloring service returns the ids it could not color; they join the calculation
            // failures.
            var failedSupportIdsFromColoring = _supportStrengthColoringService.ApplySupportMemberColorsByStrength(
                successfulSupportSpans,
                decisionsBySupportId);
            foreach (var supportId in failedSupportIdsFromColoring)
            {
                failedSupportIds.Add(supportId);
            }

            // Nothing to report when every support was both calculated and colored.
            if (failedSupportIds.Count == 0)
            {
                return;
            }

            // Ids are sorted ascending for the message, e.g. failures {305, 12} appear as "12,
            // 305".
            var sortedFailedIds = new List<long>();
            sortedFailedIds.AddRange(failedSupportIds
                .Select(id => id.Value)
                .OrderBy(value => value));

            var failedSupportIdsText = string.Join(", ", sortedFailedIds);

            // With no successful span nothing was colored, which gets a different message than a
            // partial result.
            if (successfulSupportSpans.Count == 0)
            {
                NotifyUpdateError($"支持材強度色付けに失敗しました。反映できませんでした。失敗支持材ID: {failedSupportIdsText}");
            }
            else
            {
                NotifyUpdateError($"支持材強度色付けで一部失敗しました。成功分のみ反映しました。失敗支持材ID: {failedSupportIdsText}");
            }
        }

        /// <summary>
        /// Thin wrapper used by Dispose to remove the span colors it applied.
        /// </summary>
        private void RestoreComponentColorsBySupportSpan(
            ElementIdValueObject selectedBusductId,
            SeismicTargetScopeResultValueObject targetScopeResult,
            double? allowableLsx,
            double? allowableLsy,
            IReadOnlyList<SupportSpanCalculationResultValueObject> supportSpanResults)
        {
            _supportSpanColoringService.RestoreComponentColorsBySupportSpan(selectedBusductId, targetScopeResult, allowableLsx, allowableLsy, supportSpanResults);
        }

        private void RestoreSupportMemberColorsByStrength()
        {
            _supportStrengthColoringService.RestoreSupportMemberColorsByStrength();
        }

        /// <summary>
        /// Returns the cached value only when the last parse succeeded, because the cache keeps an
        /// older valid value after a failed parse.
        /// </summary>
        private VerticalSeismicCoefficientValueObject? ResolveVerticalSeismicCoefficientForSupportStrengthCalculation()
        {
            if (_verticalSeismicCoefficientParseResult != SeismicCoefficientParseResult.Success)
            {
                return null;
            }

            return _verticalSeismicCoefficientValue;
        }

        private HorizontalSeismicCoefficientValueObject? ResolveHorizontalSeismicCoefficientForSupportStrengthCalculation()
        {
            if (_horizontalSeismicCoefficientParseResult != SeismicCoefficientParseResult.Success)
            {
                return null;
            }

            return _horizontalSeismicCoefficientValue;
        }

        /// <summary>
        /// Accepted text is written to the project parameters, then horizontal and vertical are
        /// re-derived from standard and regional, and the flag is set last.
        /// </summary>
        public string StandardSeismicCoefficient
        {
            get => _standardSeismicCoefficient;
            set
            {
                if (UpdateNumericField(value, ref _standardSeismicCoefficient))
                {
                    UpdateStandardSeismicIntensity();
                    // Re-derivation resets the horizontal and vertical edited flags, since their
                    // values are now calculated.
                    RecalculateHorizontalAndVerticalFromInputs();
                    IsStandardSeismicEdited = true;
                }
            }
        }

        public string RegionalCoefficient
        {
            get => _regionalCoefficient;
            set
            {
                if (UpdateNumericField(value, ref _regionalCoefficient))
                {
                    UpdateRegionalCoefficient();
                    RecalculateHorizontalAndVerticalFromInputs();
                    IsRegionalCoefficientEdited = true;
                }
            }
        }

        /// <summary>
        /// The parse cache is refreshed before the update step, because
        /// UpdateHorizontalSeismicIntensity reads the cached value and result.
        /// </summary>
        public string HorizontalSeismicCoefficient
        {
            get => _horizontalSeismicCoefficient;
            set
            {
                if (UpdateNumericField(value, ref _horizontalSeismicCoefficient))
                {
                    RefreshHorizontalSeismicCoefficientCache();
                    UpdateHorizontalSeismicIntensity();
                    // Setting this makes IsStandardRegionalEditable false.
                    IsHorizontalSeismicEdited = true;
                }
            }
        }

        public string VerticalSeismicCoefficient
        {
            get => _verticalSeismicCoefficient;
            set
            {
                if (UpdateNumericField(value, ref _verticalSeismicCoefficient))
                {
                    RefreshVerticalSeismicCoefficientCache();
                    UpdateVerticalSeismicIntensity();
                    IsVerticalSeismicEdited = true;
                }
            }
        }

        /// <summary>
        /// Set only by RecalculateAllowableSpans and ClearAllowableSpans; the coloring steps read
        /// it as the allowed horizontal span.
        /// </summary>
        public double? AllowableSpacingHorizontal
        {
            get => _allowableSpacingHorizontal;
            set
            {
                if (value == _allowableSpacingHorizontal)
                {
                    return;
                }

                _allowableSpacingHorizontal = value;
                OnPropertyChanged();
            }
        }

        public double? AllowableSpacingVertical
        {
            get => _allowableSpacingVertical;
            set
            {
                if (value == _allowableSpacingVertical)
                {
                    return;
                }

                _allowableSpacingVertical = value;
                OnPropertyChanged();
            }
        }

        public double? AllowableSpacingMax
        {
            get => _allowableSpacingMax;
            set
            {
                if (value == _allowableSpacingMax)
                {
                    return;
                }

                _allowableSpacingMax = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Values above 3 are rejected with a message, e.g. "3.5" fails while "2.5" is accepted and
        /// written to the project parameters.
        /// </summary>
        public string MaxHangerSpacing
        {
            get => _maxHangerSpacing;
            set
            {
                if (UpdateNumericField(value, ref _maxHangerSpacing, maxValue: 3m))
                {
                    UpdateBusductMaxHangingSpan();
                    IsMaxHangerSpacingEdited = true;
                }
            }
        }

        private string _maxHangerSpacing = string.Empty;

        /// <summary>
        /// Turning this on turns free placement off; turning it off leaves both false, and the
        /// equality check stops the two setters from calling each other forever.
        /// </summary>
        public bool IsIntervalPlacement
        {
            get => _isIntervalPlacement;
            set
            {
                if (value == _isIntervalPlacement)
                {
                    return;
                }

                _isIntervalPlacement = value;
                OnPropertyChanged();

                if (value)
                {
                    IsFreePlacement = false;
                }
            }
        }

        public bool IsFreePlacement
        {
            get => _isFreePlacement;
            set
            {
                if (value == _isFreePlacement)
                {
                    return;
                }

                _isFreePlacement = value;
                OnPropertyChanged();

                if (value)
                {
                    IsIntervalPlacement = false;
                }
            }
        }

        /// <summary>
        /// The six flags below each compare _selectedSupportOperation to one operation, so at most
        /// one of them is true.
        /// </summary>
        public bool IsPlaceSupportOperationSelected =>
            _selectedSupportOperation == SupportOperationType.PlaceSupport;

        public bool IsAdjustSupportRangeOperationSelected =>
            _selectedSupportOperation == SupportOperationType.AdjustSupportRange;

        public bool IsCombineSupportsOperationSelected =>
            _selectedSupportOperation == SupportOperationType.CombineSupports;

        public bool IsChangeSupportTypeOperationSelected =>
            _selectedSupportOperation == SupportOperationType.ChangeSupportType;

        public bool IsAdjustVerticalSteelLengthOperationSelected =>
            _selectedSupportOperation == SupportOperationType.AdjustVerticalSteelLength;

        public bool IsRecalculateOperationSelected =>
            _selectedSupportOperation == SupportOperationType.Recalculate;

        /// <summary>
        /// Interval placement is selected by default.
        /// </summary>
        private bool _isIntervalPlacement = true;
        private bool _isFreePlacement;

        private string _placementInterval = string.Empty;

        /// <summary>
        /// The setter discards the update result; rejected input leaves the stored text unchanged
        /// and only refreshes the binding.
        /// </summary>
        public string PlacementInterval
        {
            get => _placementInterval;
            set => UpdatePlacementIntervalField(
                value,
                ref _placementInterval,
                PlacementIntervalMaxIntegerDigits);
        }

        /// <summary>
        /// Limits typed placement intervals to four integer digits and two decimal places through
        /// the normalizer.
        /// </summary>
        private const int PlacementIntervalMaxIntegerDigits = 4;
        private const int PlacementIntervalMaxDecimalPlaces = 2;
        /// <summary>
        /// Height tolerance passed to interval placement preparation.
        /// </summary>
        private const double SupportPlacementHeightTolerance = 0.001;

        /// <summary>
        /// Compared with Equals rather than ==; a change rebuilds the support fields for the chosen
        /// image's name.
        /// </summary>
        public SupportImageOption? SelectedSupportImage
        {
            get => _selectedSupportImage;
            set
            {
                if (Equals(value, _selectedSupportImage))
                {
                    return;
                }

                _selectedSupportImage = value;
                UpdateSupportFields(value?.Name);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Saves the current type's selections, then rebuilds SupportFields and their chosen
        /// options for the new type.
        /// </summary>
        private void UpdateSupportFields(string? supportType)
        {
            // Must run before the Clear calls below, otherwise the outgoing selections would be
            // lost.
            StoreCurrentSupportSelections();

            SupportFields.Clear();
            _selectedSupportFieldOptions.Clear();

            // A blank type leaves no current type or definition, so placement and type change fail
            // to build a selection.
            if (string.IsNullOrWhiteSpace(supportType))
            {
                _currentSupportType = null;
                _currentSupportDefinition = null;
                return;
            }

            _currentSupportType = supportType;
            // An unknown type keeps the fields empty; _currentSupportType still names it, so later
            // edits are remembered under that name.
            if (!_supportStructureDefinitions.TryGetValue(supportType, out var definition))
            {
                return;
            }

            _currentSupportDefinition = definition;
            foreach (var field in definition.Fields)
            {
                var selectedOption = ResolveSupportFieldSelection(field);
                _selectedSupportFieldOptions[field.Label] = selectedOption;
                SupportFields.Add(field);
            }

            // Raised once after every option is filled, rather than once per field.
            OnPropertyChanged(nameof(SelectedSupportFieldOptions));
        }

        /// <summary>
        /// Copies the current options into a new dictionary because the live one is cleared right
        /// after this is called.
        /// </summary>
        private void StoreCurrentSupportSelections()
        {
            if (string.IsNullOrWhiteSpace(_currentSupportType) || _selectedSupportFieldOptions.Count == 0)
            {
                return;
            }

            var currentSelections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in _selectedSupportFieldOptions)
            {
                currentSelections[pair.Key] = pair.Value;
            }

            _supportTypeSelections[_currentSupportType] = currentSelections;
        }

        /// <summary>
        /// Picks an option for a field in priority order: remembered selection, then the type's
        /// default, then the first option, then an empty string.
        /// </summary>
        private string ResolveSupportFieldSelection(SupportStructureFieldDefinitionValueObject fieldDefinition)
        {
            // A remembered value counts only if it is still one of the field's options; otherwise
            // the default is tried.
            if (_currentSupportType != null
                && _supportTypeSelections.TryGetValue(_currentSupportType, out var storedSelections)
                && storedSelections.TryGetValue(fieldDefinition.Label, out var storedValue)
                && fieldDefinition.Options.Contains(storedValue))
            {
                return storedValue;
            }

            if (_currentSupportType != null
                && _supportTypeDefaultSelections.TryGetValue(_currentSupportType, out var defaultSelections)
                && defaultSelections.TryGetValue(fieldDefinition.Label, out var defaultValue)
                && fieldDefinition.Options.Contains(defaultValue))
            {
                return defaultValue;
            }

            // A field with no options resolves to an empty string.
            return fieldDefinition.Options.FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Records a user choice for one field, both in the live options and in the per-type
        /// memory; blank labels or options are ignored.
        /// </summary>
        public void UpdateSupportFieldSelection(string label, string? selectedOption)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(selectedOption))
            {
                return;
            }

            // The option is not checked against the field's options here;
            // ResolveSupportFieldSelection filters stale values when the type is shown again.
            _selectedSupportFieldOptions[label] = selectedOption;

            if (!string.IsNullOrWhiteSpace(_currentSupportType))
            {
                // The first edit for a type creates its memory dictionary with the same
                // case-insensitive comparer.
                if (!_supportTypeSelections.TryGetValue(_currentSupportType, out var currentSelections))
                {
                    currentSelections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    _supportTypeSelections[_currentSupportType] = currentSelections;
                }

                currentSelections[label] = selectedOption;
            }

            OnPropertyChanged(nameof(SelectedSupportFieldOptions));
        }

        public bool IsStandardSeismicEdited
        {
            get => _isStandardSeismicEdited;
            private set
            {
                if (value == _isStandardSeismicEdited)
                {
                    return;
                }

                _isStandardSeismicEdited = value;
                OnPropertyChanged();
            }
        }

        public bool IsRegionalCoefficientEdited
        {
            get => _isRegionalCoefficientEdited;
            private set
            {
                if (value == _isRegionalCoefficientEdited)
                {
                    return;
                }

                _isRegionalCoefficientEdited = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Also notifies IsStandardRegionalEditable, which depends on this flag.
        /// </summary>
        public bool IsHorizontalSeismicEdited
        {
            get => _isHorizontalSeismicEdited;
            private set
            {
                if (value == _isHorizontalSeismicEdited)
                {
                    return;
                }

                _isHorizontalSeismicEdited = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsStandardRegionalEditable));
            }
        }

        public bool IsVerticalSeismicEdited
        {
            get => _isVerticalSeismicEdited;
            private set
            {
                if (value == _isVerticalSeismicEdited)
                {
                    return;
                }

                _isVerticalSeismicEdited = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsStandardRegionalEditable));
            }
        }

        /// <summary>
        /// Standard and regional stay editable only while neither horizontal nor vertical was
        /// edited by hand.
        /// </summary>
        public bool IsStandardRegionalEditable => !_isHorizontalSeismicEdited && !_isVerticalSeismicEdited;

        private bool _isStandardSeismicEdited;
        private bool _isRegionalCoefficientEdited;
        private bool _isHorizontalSeismicEdited;
        private bool _isVerticalSeismicEdited;

        /// <summary>
        /// Fills the coefficient fields from project parameters merged with ini defaults, writing
        /// the backing fields directly so no setter queues writes or re-derivations.
        /// </summary>
        private void ApplyProjectParameters(SeismicProjectParameterValuesValueObject projectParameters)
        {
            ArgumentNullException.ThrowIfNull(projectParameters);

            var defaults = GetDefaultParameters();
            // The display service chooses each value and its source from the project values, the
            // defaults and the current class.
            var decision = _displayService.ResolveDisplayParameters(projectParameters, defaults, _selectedSeismicClass);
            _selectedSeismicClass = decision.ResolvedSeismicClass;
            _standardSeismicCoefficient = ToInputString(decision.StandardSeismicIntensityDecision.Value);
            _regionalCoefficient = ToInputString(decision.RegionalCoefficientDecision.Value);
            _horizontalSeismicCoefficient = ToInputString(decision.HorizontalSeismicIntensityDecision.Value);
            _verticalSeismicCoefficient = ToInputString(decision.VerticalSeismicIntensityDecision.Value);
            // The caches must follow the new strings, since span calculation and strength coloring
            // read the caches rather than the text.
            RefreshHorizontalSeismicCoefficientCache();
            RefreshVerticalSeismicCoefficientCache();
            _maxHangerSpacing = ToInputString(decision.BusductMaxHangingSpanDecision.Value);

            // A Ui source marks a value the display service left to be derived here;
            // ApplyCalculatedSeismicIntensitiesIfNeeded acts on these flags.
            _needsStandardCalculation = decision.StandardSeismicIntensityDecision.Source == SeismicParameterValueSourceEnum.Ui;
            _needsHorizontalCalculation = decision.HorizontalSeismicIntensityDecision.Source == SeismicParameterValueSourceEnum.Ui;
            _needsVerticalCalculation = decision.VerticalSeismicIntensityDecision.Source == SeismicParameterValueSourceEnum.Ui;

            // The warnings are only queued; Initialize and Recalculate show them with their next
            // Flush.
            EnqueueDisplayNotifications(decision);

            // Raised by hand because the backing fields were set directly and no setter ran.
            OnPropertyChanged(nameof(SelectedSeismicClass));
            OnPropertyChanged(nameof(StandardSeismicCoefficient));
            OnPropertyChanged(nameof(RegionalCoefficient));
            OnPropertyChanged(nameof(HorizontalSeismicCoefficient));
            OnPropertyChanged(nameof(VerticalSeismicCoefficient));
            OnPropertyChanged(nameof(MaxHangerSpacing));
            ResetEditedStates();
            // With no busduct yet this clears the spans, and ApplySeismicCheckColors queues
            // nothing.
            RecalculateAllowableSpans();
            ApplySeismicCheckColors();
        }

        /// <summary>
        /// Queues a warning per parameter: an Invalid source says the ini value is used, a Ui
        /// source says the ini value could not be read either.
        /// </summary>
        private void EnqueueDisplayNotifications(SeismicProjectParameterDisplayDecisionValueObject decision)
        {
            if (decision.SeismicClassSource == SeismicParameterValueSourceEnum.Invalid)
            {
                _notificationQueue.Enqueue(
                    "プロジェクト情報の耐震クラスが不正な値のため、iniの値を使用します。",
                    "警告",
                    MessageBoxImage.Warning,
                    RequestNotify);
            }
            else if (decision.SeismicClassSource == SeismicParameterValueSourceEnum.Ui)
            {
                _notificationQueue.Enqueue(
                    "プロジェクト情報の耐震クラスが不正な値のため、iniの値を取得できませんでした。",
                    "警告",
                    MessageBoxImage.Warning,
                    RequestNotify);
            }

            if (decision.RegionalCoefficientDecision.Source == SeismicParameterValueSourceEnum.Invalid)
            {
                _notificationQueue.Enqueue(
                    "プロジェクト情報の地域係数が不正な値のため、iniの値を使用します。",
                    "警告",
                    MessageBoxImage.Warning,
                    RequestNotify);
            }
            else if (decision.RegionalCoefficientDecision.Source == SeismicParameterValueSourceEnum.Ui)
            {
                _notificationQueue.Enqueue(
                    "プロジェクト情報の地域係数が不正な値のため、iniの値を取得できませんでした。",
                    "警告",
                    MessageBoxImage.Warning,
                    RequestNotify);
            }

            // For the hanging span, exceeding the maximum selects a separate message from an
            // unreadable project value.
            if (decision.BusductMaxHangingSpanDecision.Source == SeismicParameterValueSourceEnum.Invalid)
            {
                if (decision.BusductMaxHangingSpanExceedsMax)
                {
                    _notificationQueue.Enqueue(
                        "バスダクトの最大吊り支持間隔が上限を超えています。iniの値を使用します。",
                        "警告",
                        MessageBoxImage.Warning,
                        RequestNotify);
                }
                else
                {
                    _notificationQueue.Enqueue(
                        "プロジェクト情報の最大吊り支持間隔が不正な値のため、iniの値を使用します。",
                        "警告",
                        MessageBoxImage.Warning,
                        RequestNotify);
                }
            }
            else if (decision.BusductMaxHangingSpanDecision.Source == SeismicParameterValueSourceEnum.Ui)
            {
                if (decision.BusductMaxHangingSpanExceedsMax)
                {
                    _notificationQueue.Enqueue(
                        "バスダクトの最大吊り支持間隔が上限を超えています。iniの値を取得できませんでした。",
                        "警告",
                        MessageBoxImage.Warning,
                        RequestNotify);
                }
                else
                {
                    _notificationQueue.Enqueue(
                        "プロジェクト情報の最大吊り支持間隔が不正な値のため、iniの値を取得できませんでした。",
                        "警告",
                        MessageBoxImage.Warning,
                        RequestNotify);
                }
            }
        }

        /// <summary>
        /// Loads ini defaults once; a failure queues an error and returns null, and the display
        /// service then resolves without defaults.
        /// </summary>
        private SeismicProjectParameterValuesValueObject? GetDefaultParameters()
        {
            if (_defaultParameters != null)
            {
                return _defaultParameters;
            }

            try
            {
                var iniLoader = new SeismicSettingsIniLoader();
                _defaultParameters = _projectParameterService.LoadDefaultParameters(iniLoader);
            }
            catch (Exception ex)
            {
                _notificationQueue.Enqueue(
                    $"耐震初期値の読み込みに失敗しました。\n{ex.Message}",
                    "エラー",
                    MessageBoxImage.Warning,
                    RequestNotify);
                _defaultParameters = null;
            }

            return _defaultParameters;
        }

        /// <summary>
        /// Clears every edited flag, including the max hanger spacing one.
        /// </summary>
        private void ResetEditedStates()
        {
            IsStandardSeismicEdited = false;
            IsRegionalCoefficientEdited = false;
            IsHorizontalSeismicEdited = false;
            IsVerticalSeismicEdited = false;
            IsMaxHangerSpacingEdited = false;
        }

        /// <summary>
        /// Builds the reason phrase for a failed derivation; targetName appears only when both
        /// standard and regional values exist.
        /// </summary>
        private static string BuildMissingDependenciesMessage(string targetName, bool hasStandard, bool hasRegional)
        {
            if (!hasStandard && !hasRegional)
            {
                return "標準震度と地域係数が未設定のため、";
            }

            if (!hasStandard)
            {
                return "標準震度が未設定のため、";
            }

            if (!hasRegional)
            {
                return "地域係数が未設定のため、";
            }

            return string.Concat(targetName, "の算出条件が不足しているため、");
        }

        /// <summary>
        /// Fills in standard, horizontal and vertical values that ApplyProjectParameters flagged as
        /// needing calculation, queueing a warning when a value is derived and an error when it
        /// stays blank.
        /// </summary>
        private void ApplyCalculatedSeismicIntensitiesIfNeeded()
        {
            if (!_needsStandardCalculation
                && !_needsHorizontalCalculation
                && !_needsVerticalCalculation)
            {
                return;
            }

            // Blank or unparsable strings become null, which the calculation service receives as
            // missing inputs.
            var standardValue = ParseNumericValueOrNull(_standardSeismicCoefficient);
            var regionalValue = ParseNumericValueOrNull(_regionalCoefficient);
            var horizontalValue = ParseNumericValueOrNull(_horizontalSeismicCoefficient);
            var verticalValue = ParseNumericValueOrNull(_verticalSeismicCoefficient);

            var parameters = new SeismicProjectParameterValuesValueObject
            {
                SeismicClass = _selectedSeismicClass.ToString(),
                StandardSeismicIntensity = standardValue,
                RegionalCoefficient = regionalValue,
                HorizontalSeismicIntensity = horizontalValue,
                VerticalSeismicIntensity = verticalValue
            };

            // Two derivations: one from class and installation location, one from standard and
            // regional only; horizontal and vertical try the first, then the second.
            var derived = _seismicCalculationService.DeriveSeismicIntensities(parameters, _selectedInstallationLocation);
            var derivedFromStandard = _seismicCalculationService.DeriveFromStandardAndRegional(standardValue, regionalValue);

            var derivedStandard = derived?.StandardSeismicIntensity;
            if (_needsStandardCalculation)
            {
                if (derivedStandard != null)
                {
                    _notificationQueue.Enqueue(
                        "プロジェクト情報の標準震度が不正値のため、耐震クラスと設置場所から計算して表示します。",
                        "警告",
                        MessageBoxImage.Warning,
                        RequestNotify);
                    // Sets only the displayed text; unlike the setter, no project-parameter write
                    // is queued.
                    ApplyCalculatedStandardSeismicIntensity(derivedStandard.Value);
                    // The flag stays true when no value was derived, so a later recalculation from
                    // class, location or inputs can still clear it.
                    _needsStandardCalculation = false;
                }
                else
                {
                    _notificationQueue.Enqueue(
                        "プロジェクト情報の標準震度が不正値で、設置場所が未確定のため標準震度を求められず空白で表示します。",
                        "エラー",
                        MessageBoxImage.Warning,
                        RequestNotify);
                }
            }

            // Used only for the reason phrase: standard counts as present when parsed or derived,
            // regional only when parsed.
            var hasStandardValue = parameters.StandardSeismicIntensity.HasValue || derivedStandard != null;
            var hasRegionalValue = parameters.RegionalCoefficient.HasValue;

            if (_needsHorizontalCalculation)
            {
                // Example: if the class-and-location derivation gives no horizontal value but
                // standard 0.5 and regional 1.0 are parsed, the standard-and-regional derivation
                // supplies it.
                var derivedHorizontal = derived?.HorizontalSeismicIntensity
                                        ?? derivedFromStandard?.HorizontalSeismicIntensity;
                if (derivedHorizontal != null)
                {
                    _notificationQueue.Enqueue(
                        "プロジェクト情報の水平震度が不正値のため、標準震度と地域係数から計算して表示します。",
                        "警告",
                        MessageBoxImage.Warning,
                        RequestNotify);
                    // Applies the text and cache only; spans are recalculated by the caller
                    // afterwards.
                    ApplyCalculatedHorizontalSeismicIntensity(derivedHorizontal.Value);
                    _needsHorizontalCalculation = false;
                }
                else
                {
                    var missingMessage = BuildMissingDependenciesMessage("水平震度", hasStandardValue, hasRegionalValue);
                    _notificationQueue.Enqueue(
                        $"プロジェクト情報の水平震度が不正値、{missingMessage}水平震度を求められず空白で表示します。",
                        "エラー",
                        MessageBoxImage.Warning,
                        RequestNotify);
                }
            }

            if (_needsVerticalCalculation)
            {
                var derivedVertical = derived?.VerticalSeismicIntensity
                                      ?? derivedFromStandard?.VerticalSeismicIntensity;
                if (derivedVertical != null)
                {
                    _notificationQueue.Enqueue(
                        "プロジェクト情報の垂直震度が不正値のため、標準震度と地域係数から計算して表示します。",
                        "警告",
                        MessageBoxImage.Warning,
                        RequestNotify);
                    ApplyCalculatedVerticalSeismicIntensity(derivedVertical.Value);
                    _needsVerticalCalculation = false;
                    return;
                }

                var missingMessage = BuildMissingDependenciesMessage("垂直震度", hasStandardValue, hasRegionalValue);
                _notificationQueue.Enqueue(
                    $"プロジェクト情報の垂直震度が不正値、{missingMessage}垂直震度を求められず空白で表示します。",
                    "エラー",
                    MessageBoxImage.Warning,
                    RequestNotify);
            }
        }

        /// <summary>
        /// Re-derives standard, and if possible horizontal and vertical, from class, installation
        /// location and the current regional coefficient, writing each value to the project
        /// parameters.
        /// </summary>
        private void RecalculateSeismicIntensitiesFromClassOrLocation()
        {
            var regionalValue = ParseNumericValueOrNull(_regionalCoefficient);
            var derived = _seismicCalculationService.DeriveFromClassOrLocation(
                _selectedSeismicClass,
                _selectedInstallationLocation,
                regionalValue);
            // A null result leaves all coefficients untouched.
            if (derived == null)
            {
                return;
            }

            ApplyCalculatedStandardSeismicIntensity(derived.StandardSeismicIntensity.Value);
            // Queues the project write for the new standard value.
            UpdateStandardSeismicIntensity();
            // If either horizontal or vertical is missing both are cleared, so the two never show
            // values derived from different inputs.
            if (derived.HorizontalSeismicIntensity == null
                || derived.VerticalSeismicIntensity == null)
            {
                ClearCalculatedHorizontalAndVertical();
                return;
            }

            ApplyCalculatedHorizontalSeismicIntensity(derived.HorizontalSeismicIntensity.Value);
            ApplyCalculatedVerticalSeismicIntensity(derived.VerticalSeismicIntensity.Value);
            // Each update step also recalculates spans and queues coloring, so this path does both
            // twice.
            UpdateHorizontalSeismicIntensity();
            UpdateVerticalSeismicIntensity();
            _needsStandardCalculation = false;
            _needsHorizontalCalculation = false;
            _needsVerticalCalculation = false;
        }

        /// <summary>
        /// Derives horizontal and vertical from the typed standard and regional values, clearing
        /// both when either input is missing or the derivation fails.
        /// </summary>
        private void RecalculateHorizontalAndVerticalFromInputs()
        {
            var standardValue = ParseNumericValueOrNull(_standardSeismicCoefficient);
            var regionalValue = ParseNumericValueOrNull(_regionalCoefficient);
            var derived = _seismicCalculationService.DeriveFromStandardAndRegional(
                standardValue,
                regionalValue);
            if (derived == null
                || derived.HorizontalSeismicIntensity == null
                || derived.VerticalSeismicIntensity == null)
            {
                ClearCalculatedHorizontalAndVertical();
                return;
            }

            ApplyCalculatedHorizontalSeismicIntensity(derived.HorizontalSeismicIntensity.Value);
            ApplyCalculatedVerticalSeismicIntensity(derived.VerticalSeismicIntensity.Value);
            UpdateHorizontalSeismicIntensity();
            UpdateVerticalSeismicIntensity();
            _needsStandardCalculation = false;
            _needsHorizontalCalculation = false;
            _needsVerticalCalculation = false;
        }

        /// <summary>
        /// Writes computed text straight to the backing field, skipping normalization and the
        /// project write, and marks the value as not user-edited.
        /// </summary>
        private void ApplyCalculatedStandardSeismicIntensity(double value)
        {
            _standardSeismicCoefficient = ToInputString(value);
            OnPropertyChanged(nameof(StandardSeismicCoefficient));
            IsStandardSeismicEdited = false;
        }

        /// <summary>
        /// The cache refresh keeps the parsed value object in step with the new text before any
        /// span calculation reads it.
        /// </summary>
        private void ApplyCalculatedHorizontalSeismicIntensity(double value)
        {
            _horizontalSeismicCoefficient = ToInputString(value);
            RefreshHorizontalSeismicCoefficientCache();
            OnPropertyChanged(nameof(HorizontalSeismicCoefficient));
            IsHorizontalSeismicEdited = false;
        }

        private void ApplyCalculatedVerticalSeismicIntensity(double value)
        {
            _verticalSeismicCoefficient = ToInputString(value);
            RefreshVerticalSeismicCoefficientCache();
            OnPropertyChanged(nameof(VerticalSeismicCoefficient));
            IsVerticalSeismicEdited = false;
        }

        /// <summary>
        /// Empty text parses as InvalidFormat, so span calculation then gets a null coefficient
        /// without an error message.
        /// </summary>
        private void ClearCalculatedHorizontalSeismicIntensity()
        {
            _horizontalSeismicCoefficient = string.Empty;
            RefreshHorizontalSeismicCoefficientCache();
            OnPropertyChanged(nameof(HorizontalSeismicCoefficient));
            IsHorizontalSeismicEdited = false;
        }

        private void ClearCalculatedVerticalSeismicIntensity()
        {
            _verticalSeismicCoefficient = string.Empty;
            RefreshVerticalSeismicCoefficientCache();
            OnPropertyChanged(nameof(VerticalSeismicCoefficient));
            IsVerticalSeismicEdited = false;
        }

        private void ClearCalculatedHorizontalAndVertical()
        {
            ClearCalculatedHorizontalSeismicIntensity();
            ClearCalculatedVerticalSeismicIntensity();
        }

        /// <summary>
        /// Computes horizontal, vertical and maximum allowable spans from the busduct and the
        /// cached coefficients; any of the three may come back null.
        /// </summary>
        private void RecalculateAllowableSpans()
        {
            if (_currentBusduct == null)
            {
                ClearAllowableSpans();
                return;
            }

            // These may queue error messages; they are shown on the next flush.
            var horizontalSeismicCoefficient = BuildHorizontalSeismicCoefficient();
            var verticalSeismicCoefficient = BuildVerticalSeismicCoefficient();

            var (allowableSpanLsx, allowableSpanLsy, maxAllowableSpanLs) = _supportSpanService.CalculateAllowableSpans(
                _currentBusduct,
                horizontalSeismicCoefficient,
                verticalSeismicCoefficient);

            AllowableSpacingHorizontal = allowableSpanLsx?.Value;
            AllowableSpacingVertical = allowableSpanLsy?.Value;
            AllowableSpacingMax = maxAllowableSpanLs?.Value;
        }

        private void ClearAllowableSpans()
        {
            AllowableSpacingHorizontal = null;
            AllowableSpacingVertical = null;
            AllowableSpacingMax = null;
        }

        /// <summary>
        /// Returns the cached coefficient on success; otherwise returns null, with an error queued
        /// for malformed non-blank text or an out-of-range value and nothing queued for blank text.
        /// </summary>
        private HorizontalSeismicCoefficientValueObject? BuildHorizontalSeismicCoefficient()
        {
            if (_horizontalSeismicCoefficientParseResult == SeismicCoefficientParseResult.Success)
            {
                return _horizontalSeismicCoefficientValue;
            }

            if (_horizontalSeismicCoefficientParseResult == SeismicCoefficientParseResult.InvalidFormat
                && !string.IsNullOrWhiteSpace(_horizontalSeismicCoefficient))
            {
                _notificationQueue.Enqueue(
                    "水平震度が不正なため、許容支持間隔を算出できません。",
                    "エラー",
                    MessageBoxImage.Warning,
                    RequestNotify);
                return null;
            }

            if (_horizontalSeismicCoefficientParseResult == SeismicCoefficientParseResult.OutOfRange)
            {
                _notificationQueue.Enqueue(
                    "水平震度が範囲外のため、許容支持間隔を算出できません。",
                    "エラー",
                    MessageBoxImage.Warning,
                    RequestNotify);
                return null;
            }

            return null;
        }

        private VerticalSeismicCoefficientValueObject? BuildVerticalSeismicCoefficient()
        {
            if (_verticalSeismicCoefficientParseResult == SeismicCoefficientParseResult.Success)
            {
                return _verticalSeismicCoefficientValue;
            }

            if (_verticalSeismicCoefficientParseResult == SeismicCoefficientParseResult.InvalidFormat
                && !string.IsNullOrWhiteSpace(_verticalSeismicCoefficient))
            {
                _notificationQueue.Enqueue(
                    "垂直震度が不正なため、許容支持間隔を算出できません。",
                    "エラー",
                    MessageBoxImage.Warning,
                    RequestNotify);
                return null;
            }

            if (_verticalSeismicCoefficientParseResult == SeismicCoefficientParseResult.OutOfRange)
            {
                _notificationQueue.Enqueue(
                    "垂直震度が範囲外のため、許容支持間隔を算出できません。",
                    "エラー",
                    MessageBoxImage.Warning,
                    RequestNotify);
                return null;
            }

            return null;
        }

        private enum SeismicCoefficientParseResult
        {
            Success,
            InvalidFormat,
            OutOfRange
        }

        /// <summary>
        /// Parses the text and builds the value object; the constructor's
        /// ArgumentOutOfRangeException becomes OutOfRange, and any other exception propagates.
        /// </summary>
        private static SeismicCoefficientParseResult TryCreateHorizontalSeismicCoefficientValueObject(
            string? value,
            out HorizontalSeismicCoefficientValueObject? horizontalSeismicCoefficient)
        {
            // The out value is null on every path except success.
            horizontalSeismicCoefficient = null;
            if (!TryParseNumericValue(value, out var parsedValue))
            {
                return SeismicCoefficientParseResult.InvalidFormat;
            }

            try
            {
                horizontalSeismicCoefficient = new HorizontalSeismicCoefficientValueObject(parsedValue);
                return SeismicCoefficientParseResult.Success;
            }
            catch (ArgumentOutOfRangeException)
            {
                return SeismicCoefficientParseResult.OutOfRange;
            }
        }

        private static SeismicCoefficientParseResult TryCreateVerticalSeismicCoefficientValueObject(
            string? value,
            out VerticalSeismicCoefficientValueObject? verticalSeismicCoefficient)
        {
            verticalSeismicCoefficient = null;
            if (!TryParseNumericValue(value, out var parsedValue))
            {
                return SeismicCoefficientParseResult.InvalidFormat;
            }

            try
            {
                verticalSeismicCoefficient = new VerticalSeismicCoefficientValueObject(parsedValue);
                return SeismicCoefficientParseResult.Success;
            }
            catch (ArgumentOutOfRangeException)
            {
                return SeismicCoefficientParseResult.OutOfRange;
            }
        }

        /// <summary>
        /// Stores the parse result every time, but replaces the cached value only on success, so a
        /// failed parse leaves the previous value in place.
        /// </summary>
        private void RefreshHorizontalSeismicCoefficientCache()
        {
            _horizontalSeismicCoefficientParseResult = TryCreateHorizontalSeismicCoefficientValueObject(
                _horizontalSeismicCoefficient,
                out var horizontalSeismicCoefficient);
            if (_horizontalSeismicCoefficientParseResult == SeismicCoefficientParseResult.Success)
            {
                _horizontalSeismicCoefficientValue = horizontalSeismicCoefficient;
            }
        }

        private void RefreshVerticalSeismicCoefficientCache()
        {
            _verticalSeismicCoefficientParseResult = TryCreateVerticalSeismicCoefficientValueObject(
                _verticalSeismicCoefficient,
                out var verticalSeismicCoefficient);
            if (_verticalSeismicCoefficientParseResult == SeismicCoefficientParseResult.Success)
            {
                _verticalSeismicCoefficientValue = verticalSeismicCoefficient;
            }
        }

        /// <summary>
        /// Queues a project write when the text parses; the value object is built inside the queued
        /// action, so range errors surface when it runs.
        /// </summary>
        private void UpdateStandardSeismicIntensity()
        {
            if (!TryParseNumericValue(_standardSeismicCoefficient, out var value))
            {
                return;
            }

            QueueProjectParameterUpdate(
                () => _projectParameterService.UpdateStandardSeismicIntensity(
                    new StandardSeismicIntensityValueObject(value)),
                "標準震度の更新に失敗しました。");
        }

        private void UpdateRegionalCoefficient()
        {
            if (!TryParseNumericValue(_regionalCoefficient, out var value))
            {
                return;
            }

            QueueProjectParameterUpdate(
                () => _projectParameterService.UpdateRegionalCoefficient(
                    new RegionalCoefficientValueObject(value)),
                "地域係数の更新に失敗しました。");
        }

        /// <summary>
        /// Writes the cached horizontal value to the project parameters, then recomputes spans and
        /// queues recoloring; invalid text does none of these.
        /// </summary>
        private void UpdateHorizontalSeismicIntensity()
        {
            if (_horizontalSeismicCoefficientParseResult != SeismicCoefficientParseResult.Success
                || _horizontalSeismicCoefficientValue == null)
            {
                return;
            }

            // A local copy keeps the queued write bound to this value even if the cache changes
            // before it runs.
            var horizontalSeismicCoefficient = _horizontalSeismicCoefficientValue;
            QueueProjectParameterUpdate(
                () => _projectParameterService.UpdateHorizontalSeismicIntensity(horizontalSeismicCoefficient),
                "水平震度の更新に失敗しました。");
            RecalculateAllowableSpans();
            ApplySeismicCheckColors();
        }

        private void UpdateVerticalSeismicIntensity()
        {
            if (_verticalSeismicCoefficientParseResult != SeismicCoefficientParseResult.Success
                || _verticalSeismicCoefficientValue == null)
            {
                return;
            }

            var verticalSeismicCoefficient = _verticalSeismicCoefficientValue;
            QueueProjectParameterUpdate(
                () => _projectParameterService.UpdateVerticalSeismicIntensity(verticalSeismicCoefficient),
                "垂直震度の更新に失敗しました。");
            RecalculateAllowableSpans();
            ApplySeismicCheckColors();
        }

        private void UpdateBusductMaxHangingSpan()
        {
            if (!TryParseNumericValue(_maxHangerSpacing, out var value))
            {
                return;
            }

            QueueProjectParameterUpdate(
                () => _projectParameterService.UpdateBusductMaxHangingSpan(
                    new BusductMaxHangingSpanValueObject(value)),
                "最大吊り支持間隔の更新に失敗しました。");
        }

        /// <summary>
        /// Wraps the write with this view model and the failure message in an invoker and queues
        /// its Invoke on the dispatcher.
        /// </summary>
        private void QueueProjectParameterUpdate(Action updateAction, string message)
        {
            var invoker = new ProjectParameterUpdateInvoker(this, updateAction, message);
            _externalEventDispatcher.Enqueue(invoker.Invoke);
        }

        /// <summary>
        /// Queues an error message with the error caption and warning icon.
        /// </summary>
        internal void NotifyUpdateError(string message)
        {
            _notificationQueue.Enqueue(
                message,
                "エラー",
                MessageBoxImage.Warning,
                RequestNotify);
        }

        private static double? ParseNumericValueOrNull(string? value)
        {
            return TryParseNumericValue(value, out var parsedValue)
                ? parsedValue
                : null;
        }

        /// <summary>
        /// Parses with the current culture, allowing surrounding spaces, a sign, a decimal point,
        /// group separators and an exponent; null or blank returns false.
        /// </summary>
        private static bool TryParseNumericValue(string? value, out double parsedValue)
        {
            // Under an en-US culture "1,234.5" gives 1234.5 and "2e-1" gives 0.2; negative values
            // pass here, since rejecting non-positive input is the normalizer's job.
            return double.TryParse(value,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.CurrentCulture,
                out parsedValue);
        }

        /// <summary>
        /// Null becomes an empty string; other values use the default current-culture format, e.g.
        /// 0.3 becomes "0.3".
        /// </summary>
        private static string ToInputString(double? value)
        {
            return value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        }

        public bool IsMaxHangerSpacingEdited
        {
            get => _isMaxHangerSpacingEdited;
            private set
            {
                if (value == _isMaxHangerSpacingEdited)
                {
                    return;
                }

                _isMaxHangerSpacingEdited = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Switches the active operation and raises change notifications for all six operation
        /// flags so the view refreshes every indicator.
        /// </summary>
        private void SetSelectedSupportOperation(SupportOperationType operationType)
        {
            if (_selectedSupportOperation == operationType)
            {
                return;
            }

            _selectedSupportOperation = operationType;
            OnPropertyChanged(nameof(IsPlaceSupportOperationSelected));
            OnPropertyChanged(nameof(IsAdjustSupportRangeOperationSelected));
            OnPropertyChanged(nameof(IsCombineSupportsOperationSelected));
            OnPropertyChanged(nameof(IsChangeSupportTypeOperationSelected));
            OnPropertyChanged(nameof(IsAdjustVerticalSteelLengthOperationSelected));
            OnPropertyChanged(nameof(IsRecalculateOperationSelected));
        }

        /// <summary>
        /// Clears only if the given operation is still active, so a finishing job does not reset a
        /// different operation selected since then.
        /// </summary>
        private void ClearSelectedSupportOperation(SupportOperationType operationType)
        {
            if (_selectedSupportOperation != operationType)
            {
                return;
            }

            SetSelectedSupportOperation(SupportOperationType.None);
        }

        private bool _isMaxHangerSpacingEdited;

        /// <summary>
        /// Validates scope, support selection and interval on the caller's side, then runs interval
        /// or free placement as an exclusive dispatcher job and refreshes loads and colors unless
        /// cancelled.
        /// </summary>
        public void PlaceSupport()
        {
            if (!EnsureCurrentBusductInScope("支持材を配置する"))
            {
                return;
            }

            var busduct = _currentBusduct;
            var targetScopeResult = TargetScopeResult;
            if (busduct == null || targetScopeResult == null)
            {
                RequestNotify?.Invoke("支持材配置に必要な情報を取得できませんでした。", "エラー", MessageBoxImage.Warning);
                return;
            }

            // A null selection means a validation message was already shown.
            var selection = TryCreateSupportSelectionForExecution();
            if (selection == null)
            {
                return;
            }

            var isIntervalPlacement = IsIntervalPlacement;
            SupportPlacementIntervalValueObject? placementInterval = null;
            if (isIntervalPlacement)
            {
                // The interval is resolved before the operation is selected, so a rejected
                // interval leaves the selection unchanged.
                placementInterval = ResolvePlacementIntervalForExecution();
                if (placementInterval == null)
                {
                    return;
                }
            }

            SetSelectedSupportOperation(SupportOperationType.PlaceSupport);

            var selectedBusductId = busduct.ElementId;
            // Called after each step of the free placement loop; interval placement refreshes only
            // once at the end.
            var freePlacementOnStepCompleted = BuildSeismicCheckColorRefreshAction(
                selectedBusductId,
                targetScopeResult,
                AllowableSpacingHorizontal,
                AllowableSpacingVertical,
                busduct);

            // Runs under the free placement key even for interval placement.
            _externalEventDispatcher.EnqueueExclusive(SupportOperationMode.FreePlacement.ToString(), cancellationToken =>
            {
                try
                {
                    if (isIntervalPlacement)
                    {
                        var preparationResult = _supportPlacementPreparationService.PrepareForIntervalPlacement(
                            selectedBusductId,
                            targetScopeResult,
                            placementInterval!,
                            SupportPlacementHeightTolerance);
                        var placedSupportIds = _supportPlacementExecutionService.ExecuteIntervalPlacement(
                            selection,
                            preparationResult,
                            placementInterval!,
                            _busductSectionDimensionSelector);
                        // Newly placed supports get their vertical steel fitted; supports with no
                        // ceiling above are reported as a count.
                        var adjustedAggregate = _supportVerticalSteelAdjustmentService.ExecuteAdjustmentForSupports(placedSupportIds);
                        var missingCeilingSupportIds = adjustedAggregate.UnappliedIds;
                        if (missingCeilingSupportIds.Count > 0)
                        {
                            RequestNotify?.Invoke(
                                BuildVerticalSteelAdjustmentMissingCeilingWarning(missingCeilingSupportIds.Count),
                                "警告",
                                MessageBoxImage.Warning);
                        }
                        // The placed supports stay highlighted until the completion notification
                        // is closed.
                        _supportHighlightService.HighlightUntilNotificationClosed(
                            placedSupportIds,
                            () => RequestNotify?.Invoke(
                                "支持材の自動配置が完了しました。",
                                "完了",
                                MessageBoxImage.Information));
                        // A cancelled job skips the refresh, leaving the loads cache and colors as
                        // they were.
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            UpdateAdditionalLoadsCache(selectedBusductId);
                            ApplySeismicCheckColors();
                        }
                        return;
                    }

                    // The definition and options getters are passed as delegates, so each loop
                    // step reads the user's current choice rather than the one at start.
                    var freePlacementPreparationResult = _supportPlacementPreparationService.PrepareForFreePlacement(
                        selectedBusductId,
                        targetScopeResult);
                    var freePlacementAggregateRootResult = _supportFreePlacementService.ExecutePlacementLoop(
                        freePlacementPreparationResult,
                        selection,
                        () => _currentSupportDefinition,
                        BuildCurrentSelectedSupportFieldOptions,
                        NotifySupportSelectionValidationMessage,
                        freePlacementOnStepCompleted,
                        cancellationToken);
                    var freePlacementMissingCeilingSupportIds = freePlacementAggregateRootResult.MissingCeilingSupportIds;
                    if (freePlacementMissingCeilingSupportIds.Count > 0)
                    {
                        RequestNotify?.Invoke(
                            BuildVerticalSteelAdjustmentMissingCeilingWarning(freePlacementMissingCeilingSupportIds.Count),
                            "警告",
                            MessageBoxImage.Warning);
                    }
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        UpdateAdditionalLoadsCache(selectedBusductId);
                        ApplySeismicCheckColors();
                    }
                }
                catch (Exception ex)
                {
                    NotifyUpdateError($"支持材配置に失敗しました。\n{ex.Message}");
                }
                finally
                {
                    // Runs on success, failure or cancellation.
                    ClearSelectedSupportOperation(SupportOperationType.PlaceSupport);
                }
            });
        }

        private static string BuildVerticalSteelAdjustmentMissingCeilingWarning(int missingCeilingCount)
        {
            return $"配置した支持材のうち {missingCeilingCount} 件は直上に天井が存在しないため、縦鋼材長さを調整できませんでした。";
        }

        /// <summary>
        /// Builds the support selection from the current definition and options; argument or
        /// invalid-operation errors become a warning and a null result.
        /// </summary>
        private SupportStructureSelectionValueObject? TryCreateSupportSelectionForExecution()
        {
            try
            {
                var selectedFieldOptions = BuildCurrentSelectedSupportFieldOptions();
                return SeismicSupportFreePlacementApplicationService.CreateSelection(
                    _currentSupportDefinition,
                    selectedFieldOptions);
            }
            catch (ArgumentException ex)
            {
                NotifySupportSelectionValidationMessage(ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                NotifySupportSelectionValidationMessage(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns a copy, so callers are not affected by later edits to the live options.
        /// </summary>
        private IReadOnlyDictionary<string, string> BuildCurrentSelectedSupportFieldOptions()
        {
            var selectedFieldOptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in _selectedSupportFieldOptions)
            {
                selectedFieldOptions[pair.Key] = pair.Value;
            }

            return selectedFieldOptions;
        }

        private void NotifySupportSelectionValidationMessage(string message)
        {
            RequestNotify?.Invoke(
                message,
                "警告",
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Starts the interactive support range adjustment loop for the current busduct as an
        /// exclusive job.
        /// </summary>
        public void AdjustSupportRange()
        {
            if (!EnsureCurrentBusductInScope("支持範囲を調整する"))
            {
                return;
            }

            var selectedBusductId = _currentBusduct?.ElementId;
            if (selectedBusductId == null)
            {
                return;
            }

            SetSelectedSupportOperation(SupportOperationType.AdjustSupportRange);

            var adjustRangeOnStepCompleted = BuildSeismicCheckColorRefreshAction(
                selectedBusductId,
                TargetScopeResult,
                AllowableSpacingHorizontal,
                AllowableSpacingVertical,
                _currentBusduct!);

            // The callback passed in recolors after each step; after the loop, loads and colors
            // are refreshed unless cancelled.
            _externalEventDispatcher.EnqueueExclusive(SupportOperationMode.AdjustRange.ToString(), cancellationToken =>
            {
                try
                {
                    _supportAdjustmentService.ExecuteAdjustmentLoop(
                        NotifySupportSelectionValidationMessage,
                        selectedBusductId,
                        adjustRangeOnStepCompleted,
                        cancellationToken);
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        UpdateAdditionalLoadsCache(selectedBusductId);
                        ApplySeismicCheckColors();
                    }
                }
                catch (Exception ex)
                {
                    NotifyUpdateError($"支持範囲の調整に失敗しました。\n{ex.Message}");
                }
                finally
                {
                    ClearSelectedSupportOperation(SupportOperationType.AdjustSupportRange);
                }
            });
        }

        /// <summary>
        /// Starts the interactive combination loop; unlike AdjustSupportRange, the operation is
        /// selected before the busduct id is read.
        /// </summary>
        public void CombineSupports()
        {
            if (!EnsureCurrentBusductInScope("支持材を一体化する"))
            {
                return;
            }

            SetSelectedSupportOperation(SupportOperationType.CombineSupports);

            var selectedBusductId = _currentBusduct?.ElementId;
            var combineOnStepCompleted = BuildSeismicCheckColorRefreshAction(
                selectedBusductId,
                TargetScopeResult,
                AllowableSpacingHorizontal,
                AllowableSpacingVertical,
                _currentBusduct!);

            _externalEventDispatcher.EnqueueExclusive(SupportOperationMode.Combination.ToString(), cancellationToken =>
            {
                try
                {
                    _supportCombinationService.ExecuteCombinationLoop(
                        NotifySupportSelectionValidationMessage,
                        combineOnStepCompleted,
                        cancellationToken);
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // The load cache is refreshed only when a busduct id was captured;
                        // coloring runs either way and returns early without a busduct.
                        if (selectedBusductId != null)
                        {
                            UpdateAdditionalLoadsCache(selectedBusductId);
                        }

                        ApplySeismicCheckColors();
                    }
                }
                catch (Exception ex)
                {
                    NotifyUpdateError($"支持材の一体化に失敗しました。\n{ex.Message}");
                }
                finally
                {
                    ClearSelectedSupportOperation(SupportOperationType.CombineSupports);
                }
            });
        }

        /// <summary>
        /// Starts the interactive type change loop over the placement scope with the selection
        /// built from the current fields.
        /// </summary>
        public void ChangeSupportType()
        {
            if (!EnsureCurrentBusductInScope("支持材の種類・サイズを変更する"))
            {
                return;
            }

            var selection = TryCreateSupportSelectionForExecution();
            if (selection == null)
            {
                return;
            }

            // EnsureCurrentBusductInScope has already rejected a null scope result, so the !
            // cannot hit null here.
            var scopeComponentIds = TargetScopeResult!.PlacementScopeComponentIds;
            var typeChangeOnStepCompleted = BuildSeismicCheckColorRefreshAction(
                _currentBusduct?.ElementId,
                TargetScopeResult,
                AllowableSpacingHorizontal,
                AllowableSpacingVertical,
                _currentBusduct!);

            SetSelectedSupportOperation(SupportOperationType.ChangeSupportType);

            _externalEventDispatcher.EnqueueExclusive(SupportOperationMode.TypeChange.ToString(), cancellationToken =>
            {
                try
                {
                    _supportTypeChangeService.ExecuteTypeChangeLoop(
                        scopeComponentIds,
                        selection,
                        () => _currentSupportDefinition,
                        BuildCurrentSelectedSupportFieldOptions,
                        NotifySupportSelectionValidationMessage,
                        typeChangeOnStepCompleted,
                        cancellationToken);
                    // After a type change only colors are refreshed; the adjacent-load cache is
                    // not recomputed.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        ApplySeismicCheckColors();
                    }
                }
                catch (Exception ex)
                {
                    NotifyUpdateError($"支持材の種類・サイズ変更に失敗しました。\n{ex.Message}");
                }
                finally
                {
                    ClearSelectedSupportOperation(SupportOperationType.ChangeSupportType);
                }
            });
        }

        /// <summary>
        /// Fits the vertical steel length of every support in the placement scope in a single pass;
        /// the job ignores its cancellation token.
        /// </summary>
        public void AdjustVerticalSteelLength()
        {
            if (!EnsureCurrentBusductInScope("縦鋼材長さを調整する"))
            {
                return;
            }

            var scopeComponentIds = TargetScopeResult!.PlacementScopeComponentIds;

            SetSelectedSupportOperation(SupportOperationType.AdjustVerticalSteelLength);

            _externalEventDispatcher.EnqueueExclusive(SupportOperationMode.VerticalSteel.ToString(), _ =>
            {
                try
                {
                    var aggregate = _supportVerticalSteelAdjustmentService.ExecuteAdjustment(
                        scopeComponentIds);
                    var adjustedIds = aggregate.AppliedIds;
                    var missingCeilingSupportIds = aggregate.UnappliedIds;
                    var totalTargetCount = aggregate.AdjustmentTargetSupportCount;

                    if (missingCeilingSupportIds.Count > 0)
                    {
                        // Example: 4 targets with 4 lacking a ceiling stops here; 4 targets with 1
                        // lacking a ceiling warns and continues with the other 3.
                        if (missingCeilingSupportIds.Count == totalTargetCount)
                        {
                            RequestNotify?.Invoke(
                                "対象範囲内の全ての支持材について直上に天井が存在しないため、縦鋼材長さの調整を実行しませんでした。",
                                "調整対象なし",
                                MessageBoxImage.Warning);
                            return;
                        }

                        RequestNotify?.Invoke(
                            $"直上に天井が存在しない支持材が {missingCeilingSupportIds.Count} 件あります。",
                            "警告",
                            MessageBoxImage.Warning);
                    }

                    // Also reached when there were no targets at all, reporting that no adjustment
                    // was needed.
                    if (adjustedIds.Count == 0)
                    {
                        RequestNotify?.Invoke(
                            "対象範囲内に調整が必要な支持材はありませんでした。",
                            "調整不要",
                            MessageBoxImage.Information);
                        return;
                    }

                    _supportHighlightService.HighlightUntilNotificationClosed(
                        adjustedIds,
                        () => RequestNotify?.Invoke(
                            $"{adjustedIds.Count} 件の支持材の縦鋼材長さを調整しました。",
                            "調整完了",
                            MessageBoxImage.Information));
                    // Only strength colors are recomputed here; span colors stay as they are.
                    ApplySupportStrengthColors();
                }
                catch (Exception ex)
                {
                    NotifyUpdateError($"縦鋼材の長さ調整に失敗しました。\n{ex.Message}");
                }
                finally
                {
                    ClearSelectedSupportOperation(SupportOperationType.AdjustVerticalSteelLength);
                }
            });
        }

        /// <summary>
        /// Cancels any running support operation, reloads project parameters and busduct data,
        /// recomputes intensities, spans and scope, then queues coloring that reports completion.
        /// </summary>
        public void Recalculate()
        {
            if (_currentBusduct == null)
            {
                return;
            }

            // The running exclusive job is cancelled first, so it stops competing with the reload
            // below.
            _externalEventDispatcher.CancelExclusive();
            SetSelectedSupportOperation(SupportOperationType.Recalculate);

            var busductElementId = (int)_currentBusduct.ElementId.Value;
            try
            {
                // プロジェクト情報・モデル情報・地震情報から再度データ取得と反映
                var parameters = _projectParameterService.LoadProjectParameters();
                // Suppression keeps the class assignment inside ApplyProjectParameters from
                // re-deriving intensities before the busduct is re-read.
                _suppressSeismicRecalculation = true;
                try
                {
                    ApplyProjectParameters(parameters);
                }
                finally
                {
                    _suppressSeismicRecalculation = false;
                }

                // The element id is taken from the busduct loaded before, so the same element is
                // re-read.
                var (busduct, installationLocation, _) = _busductService.GetSelectedBusductInfo(busductElementId);

                if (busduct == null)
                {
                    RequestNotify?.Invoke("再計算に失敗しました。\nバスダクトの情報を取得できませんでした。", "再計算失敗", MessageBoxImage.Warning);
                    return;
                }

                _suppressSeismicRecalculation = true;
                try
                {
                    ApplyBusductInfo(busduct, installationLocation);
                }
                finally
                {
                    _suppressSeismicRecalculation = false;
                }
                ApplyCalculatedSeismicIntensitiesIfNeeded();

                RecalculateAllowableSpans();

                // Flushed before EvaluateTargetScope, so a load-cache error queued there waits for
                // a later flush.
                _notificationQueue.Flush(RequestNotify);

                EvaluateTargetScope(busductElementId);

                // The completion message is shown only when both coloring steps finish without an
                // exception.
                ApplySeismicCheckColors(() =>
                    RequestNotify?.Invoke("再計算が完了しました。", "再計算完了", MessageBoxImage.Information));
            }
            catch (Exception ex) when (ex is DomainException or InvalidOperationException)
            {
                RequestNotify?.Invoke($"再計算に失敗しました。\n{ex.Message}", "再計算失敗", MessageBoxImage.Warning);
            }
            finally
            {
                // Recalculate's flag is active only while this method runs; the queued coloring
                // happens after it is cleared.
                ClearSelectedSupportOperation(SupportOperationType.Recalculate);
            }
        }

        private enum SupportOperationType
        {
            None,
            PlaceSupport,
            AdjustSupportRange,
            CombineSupports,
            ChangeSupportType,
            AdjustVerticalSteelLength,
            Recalculate
        }

        /// <summary>
        /// Checks that a busduct is loaded, a scope result exists and the busduct's placement
        /// decision is in scope, notifying the reason and returning false otherwise.
        /// </summary>
        private bool EnsureCurrentBusductInScope(string operationName)
        {
            if (_currentBusduct == null)
            {
                RequestNotify?.Invoke($"{operationName}の対象となるバスダクトが選択されていません。", "エラー", MessageBoxImage.Warning);
                return false;
            }

            if (TargetScopeResult == null)
            {
                RequestNotify?.Invoke($"{operationName}の対象範囲を判定できませんでした。", "エラー", MessageBoxImage.Warning);
                return false;
            }

            var decision = TargetScopeResult.GetDecisionOrNull(_currentBusduct.ElementId);
            if (decision == null)
            {
                RequestNotify?.Invoke($"{operationName}の対象範囲を判定できませんでした。", "エラー", MessageBoxImage.Warning);
                return false;
            }

            if (decision.PlacementDecision.IsInScope)
            {
                return true;
            }

            // A missing reason is reported as belonging to another system.
            var reason = decision.PlacementDecision.OutOfScopeReason ?? SeismicOutOfScopeReasonEnum.OtherSystem;
            var message = BuildOutOfScopeMessage(operationName, reason);
            RequestNotify?.Invoke(message, "エラー", MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Maps each out-of-scope reason to a message naming the operation; unlisted reasons get a
        /// generic message.
        /// </summary>
        private static string BuildOutOfScopeMessage(
            string operationName,
            SeismicOutOfScopeReasonEnum reason)
        {
            return reason switch
            {
                SeismicOutOfScopeReasonEnum.PiercingFloorExceeded =>
                    $"{operationName}は対象範囲外のため実行できません。床を最初に貫通（接触）した以降の構成部材は対象外です。",
                SeismicOutOfScopeReasonEnum.VerticalBusductExcluded =>
                    $"{operationName}は対象範囲外のため実行できません。垂直布設の構成部材は対象外です。",
                SeismicOutOfScopeReasonEnum.OtherSystem =>
                    $"{operationName}は選択したバスダクト系統に含まれていないため実行できません。",
                SeismicOutOfScopeReasonEnum.OppositeLayoutEncountered =>
                    $"{operationName}は対象範囲外のため実行できません。起点部材と異なる配置方向のバスダクトが現れる手前側構成部材以降は対象外です。",
                _ => $"{operationName}は対象範囲外のため実行できません。"
            };
        }

        /// <summary>
        /// Turns the stored interval text into a value object, showing an error and returning null
        /// for blank, unparsable or out-of-range input.
        /// </summary>
        private SupportPlacementIntervalValueObject? ResolvePlacementIntervalForExecution()
        {
            var value = PlacementInterval;
            if (string.IsNullOrWhiteSpace(value))
            {
                RequestNotify?.Invoke(
                    "支持材配置間隔を入力してください。",
                    "エラー",
                    MessageBoxImage.Warning);
                return null;
            }

            var parsedValue = ParseNumericValueOrNull(value);
            if (!parsedValue.HasValue)
            {
                RequestNotify?.Invoke(
                    "支持材配置間隔が不正です。",
                    "エラー",
                    MessageBoxImage.Warning);
                return null;
            }

            try
            {
                return new SupportPlacementIntervalValueObject(parsedValue.Value);
            }
            catch (ArgumentOutOfRangeException)
            {
                RequestNotify?.Invoke(
                    "支持材配置間隔が不正です。",
                    "エラー",
                    MessageBoxImage.Warning);
                return null;
            }
        }

        /// <summary>
        /// Trims and normalizes typed text and checks it against the optional maximum; change
        /// notification is raised on every path, so rejected input makes the view read back the
        /// stored value.
        /// </summary>
        private bool UpdateNumericField(string? input, ref string fieldValue, int? maxIntegerDigits = null, decimal? maxValue = null, [CallerMemberName] string? propertyName = null)
        {
            // Blank input is rejected silently, so the user cannot empty a coefficient field by
            // typing.
            if (string.IsNullOrWhiteSpace(input))
            {
                OnPropertyChanged(propertyName);
                return false;
            }

            var trimmed = input.Trim();
            if (!_inputNormalizer.TryNormalizeNumericInput(
                    trimmed,
                    maxIntegerDigits,
                    out var normalized,
                    out var isNonPositive,
                    out var parsedValue))
            {
                // Only non-positive input gets a message; other rejected text just reverts.
                if (isNonPositive)
                {
                    ShowNonPositiveInputError();
                }
                OnPropertyChanged(propertyName);
                return false;
            }

            // Example with maxValue 3: a parsed 3.01 shows the maximum error and keeps the old
            // text; 3 itself passes.
            if (maxValue.HasValue && parsedValue > maxValue.Value)
            {
                ShowMaxValueInputError(maxValue.Value);
                OnPropertyChanged(propertyName);
                return false;
            }

            if (!Equals(fieldValue, normalized))
            {
                fieldValue = normalized;
            }

            OnPropertyChanged(propertyName);
            // True is returned even when the normalized text equals the old value, so the calling
            // setter repeats its update steps.
            return true;
        }

        /// <summary>
        /// Same flow as UpdateNumericField with a fixed two-decimal limit and no maximum value.
        /// </summary>
        private bool UpdatePlacementIntervalField(string? input, ref string fieldValue, int? maxIntegerDigits = null, [CallerMemberName] string? propertyName = null)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                OnPropertyChanged(propertyName);
                return false;
            }

            var trimmed = input.Trim();
            if (!_inputNormalizer.TryNormalizeIntervalInput(
                    trimmed,
                    maxIntegerDigits,
                    PlacementIntervalMaxDecimalPlaces,
                    out var normalized,
                    out var isNonPositive))
            {
                if (isNonPositive)
                {
                    ShowNonPositiveInputError();
                }
                OnPropertyChanged(propertyName);
                return false;
            }

            if (!Equals(fieldValue, normalized))
            {
                fieldValue = normalized;
            }

            OnPropertyChanged(propertyName);
            return true;
        }

        private void ShowNonPositiveInputError()
        {
            RequestNotify?.Invoke("0以下は入力できません。直前の値に戻します。", "入力エラー", MessageBoxImage.Warning);
        }

        private void ShowMaxValueInputError(decimal maxValue)
        {
            // The "0.##" format drops trailing zeros, so a maximum of 3m shows as "3".
            var message = $"最大値は{maxValue:0.##}です。直前の値に戻します。";
            RequestNotify?.Invoke(message, "入力エラー", MessageBoxImage.Warning);
        }

        private SeismicClassEnum _selectedSeismicClass;
        private InstallationLocationEnum? _selectedInstallationLocation;
        private DirectionEnum? _layoutDirection;
        private BusductModelEnum? _busductType;
        private WiringSystemEnum? _busductWiringMethod;
        private MaterialEnum? _busductMaterial;
        private string _busductRatedCurrent = string.Empty;
        private string _busductUnitWeight = string.Empty;
        private string _standardSeismicCoefficient = string.Empty;
        private string _regionalCoefficient = string.Empty;
        private string _horizontalSeismicCoefficient = string.Empty;
        private string _verticalSeismicCoefficient = string.Empty;
        private HorizontalSeismicCoefficientValueObject? _horizontalSeismicCoefficientValue;
        private VerticalSeismicCoefficientValueObject? _verticalSeismicCoefficientValue;
        private double? _allowableSpacingHorizontal;
        private double? _allowableSpacingVertical;
        private double? _allowableSpacingMax;
        private SupportImageOption? _selectedSupportImage;
        private string? _currentSupportType;
        private SupportStructureDefinitionValueObject? _currentSupportDefinition;
        /// <summary>
        /// Both parse results start as InvalidFormat to match the empty initial strings.
        /// </summary>
        private SeismicCoefficientParseResult _horizontalSeismicCoefficientParseResult
            = SeismicCoefficientParseResult.InvalidFormat;
        private SeismicCoefficientParseResult _verticalSeismicCoefficientParseResult
            = SeismicCoefficientParseResult.InvalidFormat;
        private SupportOperationType _selectedSupportOperation = SupportOperationType.None;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Carries message, caption and icon; every call site uses ?. so without a subscriber
        /// messages are dropped.
        /// </summary>
        public event Action<string, string, MessageBoxImage>? RequestNotify;

        /// <summary>
        /// Cancels exclusive work and queues removal of the check colors; the dispatcher itself is
        /// disposed only after that queued work has run.
        /// </summary>
        public void Dispose()
        {
            if (_disposed || _disposeRequested)
            {
                return;
            }

            _disposeRequested = true;
            // The state is captured before queueing so the restore acts on the spans and scope
            // shown at close time.
            var selectedBusductId = _currentBusduct?.ElementId;
            var targetScopeResult = TargetScopeResult;
            var allowableLsx = AllowableSpacingHorizontal;
            var allowableLsy = AllowableSpacingVertical;

            _externalEventDispatcher.CancelExclusive();

            try
            {
                _externalEventDispatcher.Enqueue(() =>
                {
                    try
                    {
                        // Span colors are restored only when a busduct and scope existed; strength
                        // colors are reset in every case.
                        if (selectedBusductId != null && targetScopeResult != null)
                        {
                            var supportSpanResults = _supportSpanEvaluationService.CalculateSupportSpans(
                                selectedBusductId,
                                targetScopeResult);
                            RestoreComponentColorsBySupportSpan(
                                selectedBusductId,
                                targetScopeResult,
                                allowableLsx,
                                allowableLsy,
                                supportSpanResults);
                        }

                        RestoreSupportMemberColorsByStrength();
                    }
                    catch (Exception ex)
                    {
                        NotifyUpdateError($"耐震検討の色付け解除に失敗しました。\n{ex.Message}");
                    }
                    finally
                    {
                        // Runs after the restore whether it failed or not, so the dispatcher is
                        // always released.
                        CompleteDispose();
                    }
                });
            }
            catch (Exception ex)
            {
                // If queueing itself failed, the request flag is reset and disposal completes at
                // once without restoring colors.
                _disposeRequested = false;
                NotifyUpdateError($"画面終了処理の実行要求に失敗しました。\n{ex.Message}");
                CompleteDispose();
            }

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Idempotent through _disposed; callable from the queued restore or directly from Dispose.
        /// </summary>
        internal void CompleteDispose()
        {
            if (_disposed)
            {
                return;
            }

            _externalEventDispatcher.Dispose();
            _disposed = true;
        }

    }
}
