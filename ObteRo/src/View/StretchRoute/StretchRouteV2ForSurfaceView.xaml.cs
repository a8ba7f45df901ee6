/*
 * Hosts the surface-based stretch (V2) pane and wires its dependency graph. CreateStretchService
 * builds Revit-backed repositories and selectors, the busduct, connector, unit conversion and
 * coordination services, and a SurfaceStretchRouteApplicationService, then attaches a route
 * preview selector and preview source to it. The constructor pairs one such service with
 * INI-loaded route-length settings in a StretchRouteV2ViewModel fixed to surface mode.
 * StartWorkflow swaps in a freshly built service, queues focus on the route-length box and runs
 * the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using ObteRo.DockablePanes;
using ObteRo.Services.Routing.Settings;
using ObteRo.Utils;
using ObteRo.ViewModel;
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Guideline;
using ObteRo.Application.Notification;
using ObteRo.Application.Routing;
using ObteRo.Application.Unit;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Face;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StretchRouting;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Unit;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Face;
using ObteRo.Infrastructure.Guideline;
using ObteRo.Infrastructure.Routing;
using ObteRo.Infrastructure.StretchRouting;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Infrastructure.UnitOfWork;
using ObteRo.Infrastructure.Busduct;
using ObteRo.Infrastructure.Joiner;
using ObteRo.Infrastructure.Notification;
using ObteRo.Infrastructure.Unit;
using ObteRo.Infrastructure.UncategorizedComponent;

namespace ObteRo.View.StretchRoute
{
    public partial class StretchRouteV2ForSurfaceView : UserControl
    {
        /// <summary>
        /// Kept for the view's lifetime; StartWorkflow replaces its application service but never
        /// the view model.
        /// </summary>
        private readonly StretchRouteV2ViewModel _viewModel;

        public StretchRouteV2ForSurfaceView()
        {
            InitializeComponent();

            // The service is built before the settings loader, and both go into the view model
            // constructor; this first service is replaced as soon as StartWorkflow runs.
            var stretchService = CreateStretchService();

            // 経路長に関する設定は、新規DataContextを作る前にINIファイルから読み込む
            var routeLengthSettingsProvider = new RouteLengthSettingsIniLoader();

            // RouteMode is set through the initializer, after the constructor has run with the
            // service and the settings.
            _viewModel = new StretchRouteV2ViewModel(stretchService, routeLengthSettingsProvider)
            {
                RouteMode = RouteMode.Surface
            };

            DataContext = _viewModel;
        }

        private static SurfaceStretchRouteApplicationService CreateStretchService()
        {
            // Unit of Work 実装
            var unitOfWork = new RevitUnitOfWork(RevitApi.Doc);

            // リポジトリインスタンス作成
            var guidelineRepository = new GuidelineRepository(RevitApi.Doc);

            // The reference plane and base face selectors are built on Uidoc, unlike the readers
            // and repositories, which take Doc; both selectors go straight into the surface
            // service.
            var referencePlaneSelector = new ReferencePlaneSelector(RevitApi.Uidoc);
            var connectorRepository = new ConnectorRepository(RevitApi.Doc);
            var componentModelReader = new ComponentModelReader(RevitApi.Doc);
            var componentTypeReader = new ComponentTypeReader(RevitApi.Doc);
            var componentShapeReader = new ComponentShapeReader(RevitApi.Doc);
            // The duct, joiner and unit repositories share one shape reader and one connector
            // repository, which the routing component repository also receives.
            var ductRepository = new DuctRepository(RevitApi.Doc, componentShapeReader, connectorRepository);
            var joinerRepository = new JoinerRepository(RevitApi.Doc, componentShapeReader, connectorRepository);
            var unitRepository = new UnitRepository(RevitApi.Doc, componentShapeReader, connectorRepository);
            var uncategrizedComponentRepository = new UncategorizedComponentRepository(RevitApi.Doc);
            var routingComponentRepository = new RoutingComponentRepository(
                RevitApi.Uidoc,
                connectorRepository,
                componentModelReader,
                componentTypeReader,
                componentShapeReader,
                ductRepository,
                joinerRepository,
                unitRepository,
                uncategrizedComponentRepository
            );
// 面ベースの始点算出ストラテジー生成クラスインスタンス作成
            var stretchPathBuilder = new StretchPathBuilder(
                new StretchConnectionPointStrategyFactory()
            );

            // Used only by the surface service; the preview creator built later does not receive
            // it.
            var stretchComponentRepository = new StretchComponentRepository(RevitApi.Doc);

            var baseFaceSelector = new BaseFaceSelector(RevitApi.Uidoc);

// 水平/垂直ガイドライン値取得処理のサービスインスタンス作成
            var guidelineApplicationService = new GuidelineApplicationService(guidelineRepository);

            // コネクタ集合部品状態取得処理のサービスインスタンス作成
            var connectorComponentApplicationService = new ConnectorComponentApplicationService(joinerRepository, unitRepository);

            // バスダクト情報取得処理のサービスインスタンス作成
            var busductApplicationService = new BusductApplicationService(ductRepository);

            // 単位換算情報処理のサービスインスタンス作成
            var unitConversionApplicationService = new UnitConversionApplicationService(connectorComponentApplicationService, busductApplicationService, connectorRepository);
            // Built separately from the general unit conversion service from the same inputs, and
            // handed to both the elbow-route service and the coordination service.
            var shvHdStartUnitConversionApplicationService = new ShvHdStartUnitConversionApplicationService(connectorComponentApplicationService, busductApplicationService, connectorRepository);

            // SHVエルボング経路生成処理のサービスインスタンス作成
            var shvElbowRouteApplicationService = new ShvElbowRouteApplicationService(connectorComponentApplicationService, busductApplicationService, unitConversionApplicationService, connectorRepository, shvHdStartUnitConversionApplicationService);

            // 配管経路調整処理のサービスインスタンス作成
            var busductModelInfoStore = new BusductModelInfoJsonStore();
            // The resolver lambda calls GetRule on the JSON store for each model it is asked
            // about, at the time it is invoked.
            var routingCoordinationApplicationService = new RoutingCoordinationApplicationService(connectorComponentApplicationService, busductApplicationService, connectorRepository, routingComponentRepository, unitConversionApplicationService, shvHdStartUnitConversionApplicationService, shvElbowRouteApplicationService)
            {
                BusductHdLengthRuleResolver = model => busductModelInfoStore.GetRule(model),
            };

            // 経路生成処理クラスインスタンス作成
            var stretchRouteCreator = new StretchRouteCreator(
                busductApplicationService,
                connectorComponentApplicationService,
                routingCoordinationApplicationService);

            // 通知UseCaseインスタンス作成（Application層からダイアログ呼び出し用）
            var notificationService = new NotificationService();

            // The service is constructed without any preview selector; the two setter calls below
            // complete it before it is returned.
            var stretchService = new SurfaceStretchRouteApplicationService(
                unitOfWork,
                guidelineApplicationService,
                routingComponentRepository,
                routingCoordinationApplicationService,
                busductApplicationService,
                connectorComponentApplicationService,
                referencePlaneSelector,
                baseFaceSelector,
                stretchPathBuilder,
                stretchComponentRepository,
                stretchRouteCreator,
                ductRepository,
                connectorRepository,
                notificationService);

            // 経路候補プレビュー（ExternalEvent方式）
            var stretchRoutePreviewCreator = new StretchRoutePreviewCreator(
                RevitApi.Doc,
                routingCoordinationApplicationService,
                busductApplicationService,
                connectorComponentApplicationService,
                stretchPathBuilder);

            // CreatePreview is passed as a method group, so the selector calls back into this
            // preview creator, which shares the path builder and the coordination service with the
            // main service.
            var routePreviewSelector = new RoutePreviewSelector(
                RevitApi.Uidoc,
                stretchRoutePreviewCreator.CreatePreview);

            // プレビュー経路選択クラスと、プレビュー生成元を設定するセッターを注入する
            stretchService.SetRoutePreviewSelector(routePreviewSelector);
            // The same preview creator is given to the service as its preview source setter, so
            // the selector's callback and the service's setter act on one instance.
            stretchService.SetPreviewSourceSetter(stretchRoutePreviewCreator);

            return stretchService;
        }

        public void StartWorkflow(RoutePaneManager paneMgr)
        {
            // Rebuilding here binds the run to the current RevitApi.Doc and Uidoc instead of those
            // in effect when the view was constructed.
            _viewModel.RefreshApplicationService(CreateStretchService());

            // Focus is requested only for an existing, enabled route-length box; Run below is
            // called either way.
            if (RouteLengthTextBox != null && RouteLengthTextBox.IsEnabled)
            {
                // 経路長テキストボックスへフォーカスを移し、全選択する
                Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        RouteLengthTextBox.Focus();
                        Keyboard.Focus(RouteLengthTextBox);
                        RouteLengthTextBox.SelectAll();
                    }),
                    DispatcherPriority.Render);
            }

            // Run is called after the focus delegate is queued but before it can execute, since
            // BeginInvoke does not run it inline.
            _viewModel.Run(paneMgr);
        }
    }
}
