/*
 * Opens the guideline-mode stretch-route pane: it builds the view model with a stretch route
 * service and a route-length settings loader, and makes that view model the pane's data source.
 * CreateStretchService wires repositories over the current Revit document and selection, layers
 * application services on them, and returns one GuidelineStretchRouteApplicationService.
 * StartWorkflow builds that service again, hands it to the existing view model, queues focus on
 * the route length box, and then runs the view model with the pane manager. The view model
 * instance never changes, so its bindings stay attached while its service is replaced.
 */
using Autodesk.Revit.DB;
using ObteRo.DockablePanes;
using ObteRo.Services.Routing.Settings;
using ObteRo.Utils;
using ObteRo.ViewModel;
using System.Windows;
using System.Windows.Input;

namespace ObteRo.View.StretchRoute
{
    public partial class StretchRouteV2ForGuideLineView
    {
        /// <summary>
        /// Assigned once in the constructor and used as the DataContext; StartWorkflow swaps only
        /// its application service, never the view model itself.
        /// </summary>
        private readonly StretchRouteV2ViewModel _viewModel;

        /// <summary>
        /// The service is built against RevitApi.Doc as it is at construction time.
        /// </summary>
        public StretchRouteV2ForGuideLineView()
        {
            // InitializeComponent loads the XAML part, so it runs before the view model is created
            // and bound.
            InitializeComponent();
            var stretchAppService = CreateStretchService();
            var settingsProvider = new RouteLengthSettingsIniLoader();
            // RouteMode is set in the object initializer, which runs after the view model's
            // constructor has received the service and settings provider.
            _viewModel = new StretchRouteV2ViewModel(stretchAppService, settingsProvider)
            {
                RouteMode = RouteMode.GuideLine
            };
            // DataContext is assigned last, so bindings first see a view model whose RouteMode is
            // already GuideLine.
            DataContext = _viewModel;
        }

        /// <summary>
        /// Composition root for the stretch route service. The single connectorRepo and
        /// componentShapeReader instances are shared by all repositories and services built here.
        /// </summary>
        private static ObteRo.Application.Routing.GuidelineStretchRouteApplicationService CreateStretchService()
        {
            var uow = new ObteRo.Infrastructure.UnitOfWork.RevitUnitOfWork(RevitApi.Doc);
            var guidelineRepo = new ObteRo.Infrastructure.Guideline.GuidelineRepository(RevitApi.Doc);
            var connectorRepo = new ObteRo.Infrastructure.Connector.ConnectorRepository(RevitApi.Doc);
            var componentModelReader = new ObteRo.Infrastructure.StructuralComponent.ComponentModelReader(RevitApi.Doc);
            var componentTypeReader = new ObteRo.Infrastructure.StructuralComponent.ComponentTypeReader(RevitApi.Doc);
            var componentShapeReader = new ObteRo.Infrastructure.StructuralComponent.ComponentShapeReader(RevitApi.Doc);
            // ductRepo, joinerRepo and unitRepo all take the same shape reader and connector
            // repository instances created above.
            var ductRepo = new ObteRo.Infrastructure.Busduct.DuctRepository(RevitApi.Doc, componentShapeReader, connectorRepo);
            var joinerRepo = new ObteRo.Infrastructure.Joiner.JoinerRepository(RevitApi.Doc, componentShapeReader, connectorRepo);
            var unitRepo = new ObteRo.Infrastructure.Unit.UnitRepository(RevitApi.Doc, componentShapeReader, connectorRepo);
            var uncategorizedRepo = new ObteRo.Infrastructure.UncategorizedComponent.UncategorizedComponentRepository(RevitApi.Doc);
            // This repository reads from RevitApi.Uidoc rather than Doc and takes the three
            // readers and all four component repositories, so it must be built after them.
            var routingComponentRepo = new ObteRo.Infrastructure.Routing.RoutingComponentRepository(
                RevitApi.Uidoc, connectorRepo, componentModelReader, componentTypeReader, componentShapeReader,
                ductRepo, joinerRepo, unitRepo, uncategorizedRepo);
            var pointSelector = new ObteRo.Infrastructure.Guideline.GuidelinePointSelector(RevitApi.Uidoc);
            var pathBuilder = new ObteRo.Infrastructure.StretchRouting.StretchPathBuilder(
                new ObteRo.Infrastructure.StretchRouting.StretchConnectionPointStrategyFactory());
            var stretchComponentRepo = new ObteRo.Infrastructure.StretchRouting.StretchComponentRepository(RevitApi.Doc);

            // App-layer services
            var guidelineApp = new ObteRo.Application.Guideline.GuidelineApplicationService(guidelineRepo);
            var connectorComponentApp = new ObteRo.Application.ConnectorComponent.ConnectorComponentApplicationService(
                joinerRepo, unitRepo);
            var busductApp = new ObteRo.Application.Busduct.BusductApplicationService(ductRepo);
            var unitConversionApp = new ObteRo.Application.Unit.UnitConversionApplicationService(
                connectorComponentApp, busductApp, connectorRepo);
            // Takes the same three dependencies as unitConversionApp, and shvElbowApp below needs
            // both of them.
            var shvHdStartConvApp = new ObteRo.Application.Routing.ShvHdStartUnitConversionApplicationService(
                connectorComponentApp, busductApp, connectorRepo);
            var shvElbowApp = new ObteRo.Application.Routing.ShvElbowRouteApplicationService(
                connectorComponentApp, busductApp, unitConversionApp, connectorRepo, shvHdStartConvApp);

            // Reached only through the delegate assigned below; the lambda captures this store, so
            // it lives as long as routingCoordinationApp keeps the delegate.
            var busductModelInfoStore = new BusductModelInfoJsonStore();

            // Built after every service it takes; guidelineApp is the only application service
            // above that it does not receive.
            var routingCoordinationApp = new ObteRo.Application.Routing.RoutingCoordinationApplicationService(
                connectorComponentApp, busductApp, connectorRepo, routingComponentRepo,
                unitConversionApp, shvHdStartConvApp, shvElbowApp);

            // ★ Domain Service の BusductHdLengthRuleResolver に delegate を注入
            //    (ObteRo.Domain → RoutingCoordinationApplicationService → ObteRo.Domain.Busduct の循環参照を回避する配線)
            routingCoordinationApp.BusductHdLengthRuleResolver =
                model => busductModelInfoStore.GetRule(model);

            // stretchRouteCreator works on the same routingCoordinationApp whose length-rule
            // resolver was set just above.
            var stretchRouteCreator = new ObteRo.Infrastructure.StretchRouting.StretchRouteCreator(
                busductApp, connectorComponentApp, routingCoordinationApp);
            var notificationService = new ObteRo.Infrastructure.Notification.NotificationService();

            // ductRepo and connectorRepo are passed here directly, in addition to being held
            // inside the services built from them.
            return new ObteRo.Application.Routing.GuidelineStretchRouteApplicationService(
                uow, guidelineApp, routingComponentRepo, routingCoordinationApp,
                busductApp, connectorComponentApp, pointSelector, pathBuilder,
                stretchComponentRepo, stretchRouteCreator, ductRepo, connectorRepo, notificationService);
        }

        /// <summary>
        /// The service is rebuilt on every start, so every repository uses RevitApi.Doc as it is at
        /// this call, not at construction time.
        /// </summary>
        public void StartWorkflow(RoutePaneManager paneMgr)
        {
            // Each call builds a new service graph and gives it to the same view model, replacing
            // the service it held before.
            _viewModel.RefreshApplicationService(CreateStretchService());

            // A disabled TextBox cannot take focus, so the focus request is skipped.
            if (RouteLengthTextBox != null && RouteLengthTextBox.IsEnabled)
            {
                // UIスレッド上の次のサイクルで確実に FocusAndSelectAll を呼ぶ
                // （ViewModel をまたいだ MessageToken 経由だとタイミングが不安定なため直接操作に統一）
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new System.Action(() =>
                {
                    // Focus sets logical focus, Keyboard.Focus sets keyboard focus, and SelectAll
                    // lets typing replace the whole length.
                    RouteLengthTextBox.Focus();
                    System.Windows.Input.Keyboard.Focus(RouteLengthTextBox);
                    RouteLengthTextBox.SelectAll();
                }));
            }

            // The focus callback above is only queued on the dispatcher, so Run is invoked before
            // the text box receives focus.
            _viewModel.Run(paneMgr);
        }
    }
}
