/*
 * Code-behind for the surface-mode route pane. It assembles a SurfaceCreateRouteApplicationService
 * from Revit-backed repositories and services and gives it to a CreateRouteV2ViewModel set to
 * RouteMode.Surface. CreateRouteService builds readers, one shared ConnectorRepository, the
 * component repositories, then the busduct, connector, conversion and routing coordination
 * services. It also adds a preview pipeline: a RoutePreviewCreator over the coordination service
 * feeds a RoutePreviewSelector, which is attached to the finished application service.
 * StartWorkflow rebuilds that graph on each call before applying shared settings, queuing focus on
 * the length box and calling Run.
 */
using ObteRo.DockablePanes;
using ObteRo.Infrastructure.Busduct;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Face;
using ObteRo.Infrastructure.Guideline;
using ObteRo.Infrastructure.Joiner;
using ObteRo.Infrastructure.Routing;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Infrastructure.Unit;
using ObteRo.Infrastructure.UncategorizedComponent;
using ObteRo.Infrastructure.UnitOfWork;
using ObteRo.Services.Routing.Settings;
using ObteRo.Utils;
using ObteRo.View.CreateRoute;
using ObteRo.ViewModel;
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Routing;
using ObteRo.Application.Unit;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Guideline;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Unit;
using ObteRo.Domain.UncategorizedComponent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObteRo.View.CreateRoute
{
    public partial class CreateRouteV2ForSurfaceView : UserControl
    {
        private readonly CreateRouteV2ViewModel _viewModel;
        private readonly DockablePaneCommonSettingsJsonStore _dockablePaneCommonSettingsStore;
        public CreateRouteV2ForSurfaceView()
        {
            InitializeComponent();

            // This first service exists so the view model has one from construction. It is
            // replaced again on every StartWorkflow.
            var normalApplicationService = CreateRouteService();

            IRouteLengthSettingsProvider routeLengthSettingsProvider = new RouteLengthSettingsIniLoader();
            _dockablePaneCommonSettingsStore = new DockablePaneCommonSettingsJsonStore();

            // RouteMode is assigned by the initializer after the constructor body runs.
            _viewModel = new CreateRouteV2ViewModel(
                normalApplicationService,
                routeLengthSettingsProvider,
                _dockablePaneCommonSettingsStore)
            {
                RouteMode = RouteMode.Surface
            };

            this.DataContext = _viewModel;
        }
        /// <summary>
        /// Every call returns a new graph tied to the current RevitApi.Doc and Uidoc. No instance
        /// is reused across calls.
        /// </summary>
        private static ObteRo.Application.Routing.SurfaceCreateRouteApplicationService CreateRouteService()
        {
            var unitOfWork = new RevitUnitOfWork(RevitApi.Doc);
            // Surface mode takes its model-creation port from SurfaceCreateRouteGuidelinePort and
            // picks reference planes through the Uidoc-based selector.
            ICreateRouteGuidelinePort modelCreatePort = new SurfaceCreateRouteGuidelinePort(RevitApi.Doc);
            IReferencePlaneSelector selector = new ReferencePlaneSelector(RevitApi.Uidoc);

            // This connector repository instance is shared by every repository and service below
            // that takes connectors.
            ConnectorRepository connectorRepo = new ConnectorRepository(RevitApi.Doc);
            IComponentModelReader modelReader = new ComponentModelReader(RevitApi.Doc);
            IComponentTypeReader typeReader = new ComponentTypeReader(RevitApi.Doc);
            IComponentShapeReader shapeReader = new ComponentShapeReader(RevitApi.Doc);

            IDuctRepository ductRepo = new DuctRepository(RevitApi.Doc, shapeReader, connectorRepo);

            IJoinerRepository joinerRepo = new JoinerRepository(
                RevitApi.Doc,
                shapeReader,
                connectorRepo);

            IUnitRepository unitRepo = new UnitRepository(RevitApi.Doc, shapeReader, connectorRepo);
            IUncategorizedComponentRepository uncategorizedRepo = new UncategorizedComponentRepository(RevitApi.Doc);
            IRoutingComponentRepository routingRepo = new RoutingComponentRepository(
                RevitApi.Uidoc, connectorRepo, modelReader, typeReader, shapeReader, ductRepo, joinerRepo, unitRepo, uncategorizedRepo);

            var connectorComponentAppService = new ConnectorComponentApplicationService(joinerRepo, unitRepo);
            var busductAppService = new BusductApplicationService(ductRepo);
            var unitConversionAppService = new UnitConversionApplicationService(
                connectorComponentAppService, busductAppService, connectorRepo);

            var busductModelInfoStore = new BusductModelInfoJsonStore();

            var shvHdStartUnitConversionAppService = new ShvHdStartUnitConversionApplicationService(
                connectorComponentAppService, busductAppService, connectorRepo);

            // The elbow-route service depends on the unit conversion and HD-start conversion
            // services, so both must be built before it.
            var shvElbowRouteAppService = new ShvElbowRouteApplicationService(
                connectorComponentAppService,
                busductAppService,
                unitConversionAppService,
                connectorRepo,
                shvHdStartUnitConversionAppService);
            // GetRule is bound as a method group, so the coordination service resolves HD length
            // rules through busductModelInfoStore each time it asks.
            var routingCoordinationAppService = new RoutingCoordinationApplicationService(
                connectorComponentAppService,
                busductAppService,
                connectorRepo,
                routingRepo,
                unitConversionAppService,
                shvHdStartUnitConversionAppService,
                shvElbowRouteAppService)
            {
                BusductHdLengthRuleResolver = busductModelInfoStore.GetRule
            };

            var selectRoutingComponentAppService = new SelectRoutingComponentApplicationService(
                routingRepo);
            // The last constructor argument is null. The preview selector is attached afterwards
            // with SetRoutePreviewSelector, because it is built from objects created later.
            var normalCreateRouteApplicationService = new SurfaceCreateRouteApplicationService(
                unitOfWork,
                modelCreatePort,
                selectRoutingComponentAppService,
                selector,
                routingCoordinationAppService,
                null);

            // The preview creator uses the same routingCoordinationAppService instance the
            // application service holds. Its CreatePreview method is passed to the selector as a
            // delegate.
            var routePreviewCreator = new RoutePreviewCreator(
                RevitApi.Doc,
                routingCoordinationAppService);

            var routePreviewSelector = new RoutePreviewSelector(
                RevitApi.Uidoc,
                routePreviewCreator.CreatePreview);

            normalCreateRouteApplicationService.SetRoutePreviewSelector(routePreviewSelector);

            return normalCreateRouteApplicationService;
        }
        public void StartWorkflow(RoutePaneManager paneMgr)
        {
            // Rebuilt on each start so the service reads the values RevitApi.Doc and Uidoc hold at
            // this moment.
            _viewModel.RefreshApplicationService(CreateRouteService());
            ApplyInitialDockablePaneSettings();

            // Focus goes back only to an existing, enabled box, with its text fully selected.
            if (RouteLengthTextBox != null && RouteLengthTextBox.IsEnabled)
            {
                // 再表示の直後に数値欄へフォーカスを戻す。
                this.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    RouteLengthTextBox.Focus();
                    System.Windows.Input.Keyboard.Focus(RouteLengthTextBox);
                    RouteLengthTextBox.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Render);
            }

            _viewModel.Run(paneMgr);
        }


        private void ApplyInitialDockablePaneSettings()
        {
            // Errors are shown and swallowed so the workflow continues without the stored flag.
            try
            {
                var settings = _dockablePaneCommonSettingsStore.Load();
                _viewModel.ApplyInitialRouteAllocationEnabled(settings.IsRouteAllocationEnabled);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "DockablePane 共通設定の読み込みに失敗しました：\n" + ex.Message,
                    "設定エラー",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        private void RouteAllocationCheckBox_OnChanged(object sender, RoutedEventArgs e)
        {
            // Events raised before loading are ignored so initialisation does not save the
            // setting.
            if (!IsLoaded)
                return;

            _viewModel.SaveRouteAllocationSetting();
        }
    }
}
