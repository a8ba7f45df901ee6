/*
 * Gathers twenty-three voltage-drop services into one object whose constructor copies each
 * argument into a same-named property, so a consumer receives a single argument instead of a long
 * parameter list. The class does no work of its own: it neither validates nor combines the
 * services, and it creates none of them, so whoever builds it decides which implementations are
 * used. Every setter is private and only the constructor assigns them, so the services a consumer
 * sees stay as they were at construction for the life of the object.
 */
using ObteRo.Services.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;

namespace ObteRo.ViewModel
{
    public class VoltageDropDependencies
    {
        /// <summary>
        /// No argument is checked for null, so a missing service is stored as-is and shows up only
        /// as a NullReferenceException when a consumer first calls through that property.
        /// </summary>
        public VoltageDropDependencies(
            ISystemDiagramBuilder diagramBuilder,
            IOverlayHeaderService headerService,
            IDetailTableBuilder detailBuilder,
            ITrDefinitionProvider trProvider,
            IFloorService floorService,
            ILoadDefinitionProvider loadProvider,
            ITerminalPartProvider terminalPartProvider,
            IDetailTableCacheProvider cacheProvider,
            IRouteLengthCalculatorService lengthCalculatorService,
            IPbConnectionValidator pbConnectionValidator,
            IPbPjMappingService pbPjMappingService,
            IPluginJoinerProvider pluginJoinerProvider,
            IPbPjMappingBuilder pbPjMappingBuilder,
            IPbCapacityAfOptimizationService pbCapacityAfOptimizationService,
            IBusSizeOptimizationService busSizeOptimizationService,
            IModelApplyService modelApplyService,
            IPbTypeApplyService pbTypeApplyService,
            IPjAvailabilityService pjAvailabilityService,
            ILoadCsvReader loadCsvReader,
            ILoadCsvWriter loadCsvWriter,
            IPbTypeRatingsProvider pbTypeRatingsProvider,
            IVoltageDropProjectParameterRepository parameterRepository,
            VoltageDropCsvExportService voltageDropCsvExportService)
        {
            // Every parameter has a distinct type, so passing two services in swapped positions
            // fails to compile; a null literal, however, matches any slot and passes unnoticed.
            DiagramBuilder = diagramBuilder;
            HeaderService = headerService;
            DetailBuilder = detailBuilder;
            TrProvider = trProvider;
            FloorService = floorService;
            LoadProvider = loadProvider;
            TerminalPartProvider = terminalPartProvider;
            CacheProvider = cacheProvider;
            LengthCalculatorService = lengthCalculatorService;
            PbConnectionValidator = pbConnectionValidator;
            PbPjMappingService = pbPjMappingService;
            PluginJoinerProvider = pluginJoinerProvider;
            PbPjMappingBuilder = pbPjMappingBuilder;
            PbCapacityAfOptimizationService = pbCapacityAfOptimizationService;
            BusSizeOptimizationService = busSizeOptimizationService;
            ModelApplyService = modelApplyService;
            PbTypeApplyService = pbTypeApplyService;
            PjAvailabilityService = pjAvailabilityService;
            // Reading and writing of load CSV data come in as two separate services, so one can be
            // replaced without touching the other.
            LoadCsvReader = loadCsvReader;
            LoadCsvWriter = loadCsvWriter;
            PbTypeRatingsProvider = pbTypeRatingsProvider;
            ParameterRepository = parameterRepository;
            // This is the only parameter typed as a concrete class rather than an interface, so a
            // caller must hand in that class or a type derived from it.
            VoltageDropCsvExportService = voltageDropCsvExportService;
        }

        /// <summary>
        /// The private setters let only this class reassign a service; nothing here does so after
        /// the constructor, which keeps every property read-only in practice.
        /// </summary>
        public ISystemDiagramBuilder DiagramBuilder { get; private set; }
        public IOverlayHeaderService HeaderService { get; private set; }
        public IDetailTableBuilder DetailBuilder { get; private set; }
        public ITrDefinitionProvider TrProvider { get; private set; }
        public IFloorService FloorService { get; private set; }
        public ILoadDefinitionProvider LoadProvider { get; private set; }
        public ITerminalPartProvider TerminalPartProvider { get; private set; }
        public IDetailTableCacheProvider CacheProvider { get; private set; }
        public IRouteLengthCalculatorService LengthCalculatorService { get; private set; }
        public IPbConnectionValidator PbConnectionValidator { get; private set; }
        public IPbPjMappingService PbPjMappingService { get; private set; }
        public IPluginJoinerProvider PluginJoinerProvider { get; private set; }
        public IPbPjMappingBuilder PbPjMappingBuilder { get; private set; }
        public IPbCapacityAfOptimizationService PbCapacityAfOptimizationService { get; private set; }
        public IBusSizeOptimizationService BusSizeOptimizationService { get; private set; }
        public IModelApplyService ModelApplyService { get; private set; }
        public IPbTypeApplyService PbTypeApplyService { get; private set; }
        public IPjAvailabilityService PjAvailabilityService { get; private set; }
        public ILoadCsvReader LoadCsvReader { get; private set; }
        public ILoadCsvWriter LoadCsvWriter { get; private set; }
        public IPbTypeRatingsProvider PbTypeRatingsProvider { get; private set; }
        public IVoltageDropProjectParameterRepository ParameterRepository { get; private set; }
        public VoltageDropCsvExportService VoltageDropCsvExportService { get; private set; }
    }
}
