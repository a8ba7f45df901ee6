/*
 * Hosts the object-drag stretch (V2) pane and assembles its dependency graph for a given tool
 * mode. The constructor builds a stretch application service, a Revit external-event dispatcher
 * and a DockablePane common-settings JSON store, and hands them to an
 * ObjectDragStretchRouteViewModel bound as DataContext. StartWorkflow rebuilds the service from
 * the current Revit document, swaps it into the view model, restores the persisted
 * route-allocation checkbox state and then runs the workflow; CancelWorkflow ends the current
 * session. The settings store read at start is the same instance the view model receives for
 * saving.
 */
using System;
using ObteRo.ViewModel;
using ObteRo.Application.Routing;
using ObteRo.Domain.StretchRouting;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Routing;
using ObteRo.Infrastructure.StretchRouting;
using ObteRo.Infrastructure.StructuralComponent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace ObteRo.View.StretchRoute
{
    public partial class StretchRouteV2ForObjectView : UserControl
    {
        /// <summary>
        /// Created once per view instance; StartWorkflow swaps in a fresh application service
        /// rather than creating a new view model.
        /// </summary>
        private readonly ObjectDragStretchRouteViewModel _viewModel;
        /// <summary>
        /// Shared with the view model: this class reads it in ApplyInitialDockablePaneSettings, and
        /// the same instance is what the view model receives for saving.
        /// </summary>
        private readonly Services.Routing.Settings.DockablePaneCommonSettingsJsonStore _dockablePaneCommonSettingsStore;

        /// <summary>
        /// ObjectDragStretch V2の作成対象モード。
        /// </summary>
        private readonly ObjectDragStretchToolMode _toolMode;

        /// <summary>
        /// Used when no mode is given; it delegates with ObjectDragStretchToolMode.Legacy, which
        /// CreateStretchService treats like every mode other than HdChainV2.
        /// </summary>
        public StretchRouteV2ForObjectView()
            : this(ObjectDragStretchToolMode.Legacy)
        {
        }

        /// <summary>
        /// ObjectDragStretchの起動コマンドに応じたView/ViewModel/Serviceを構成する。
        /// </summary>
        public StretchRouteV2ForObjectView(ObjectDragStretchToolMode toolMode)
        {
            InitializeComponent();
            // Stored so that StartWorkflow can rebuild the service for the same mode the view was
            // constructed with.
            _toolMode = toolMode;
            // 各リポジトリのインスタンス作成
            var (stretchService, _) = CreateStretchService(toolMode);

            // DockablePane共通設定（経路配分チェックボックス）用のストア
            _dockablePaneCommonSettingsStore = new Services.Routing.Settings.DockablePaneCommonSettingsJsonStore();

            // Revit API呼出に使うExternalEvent経由ディスパッチャー
            var eventDispatcher = new ObteRo.ExternalEvents.RevitExternalEventDispatcher();

            // 各リポジトリを引数にしてインスタンス作成 → ViewModelに渡す
            _viewModel = new ObjectDragStretchRouteViewModel(
                stretchService,
                eventDispatcher,
                _dockablePaneCommonSettingsStore,
                toolMode);

            DataContext = _viewModel;

        }

        public void StartWorkflow(DockablePanes.RoutePaneManager paneManager)
        {
            // A new graph is built on every start from whatever Utils.RevitApi.Doc and Uidoc hold
            // at that moment, so the service built in the constructor is used only until the first
            // start; the direction selector in the tuple is discarded here, as it is in the
            // constructor.
            var (stretchService, _) = CreateStretchService(_toolMode);
            _viewModel.RefreshApplicationService(stretchService);

            // 起動時に永続化された経路配分チェックボックス状態を反映
            ApplyInitialDockablePaneSettings();

            // Run comes last so that the refreshed service and the restored checkbox state are in
            // place before the workflow begins.
            _viewModel.Run(paneManager);
        }

        public void CancelWorkflow()
        {
            // Delegates straight to the view model; nothing in this view is reset, and a later
            // StartWorkflow still rebuilds the service itself.
            _viewModel.CancelCurrentSession();
        }

        /// <summary>
        /// 起動時に共通設定から経路配分チェックボックス状態を取得し、
        /// ViewModelに反映する。
        /// </summary>
        private void ApplyInitialDockablePaneSettings()
        {
            // Any exception from loading or applying the setting is caught and shown in an error
            // dialog; the view model's checkbox state is then left as it was, and StartWorkflow
            // still goes on to Run.
            try
            {
                var loaded = _dockablePaneCommonSettingsStore.Load();
                _viewModel.ApplyInitialRouteAllocationEnabled(
                    loaded.IsRouteAllocationEnabled);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "DockablePane 共通設定の読み込みに失敗しました：\n" + ex.Message,
                    "設定エラー",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 経路配分チェックボックス変更時に共通設定を保存する。
        /// XAMLのCheckedとUncheckedに同じハンドラを登録する。
        /// InitializeComponent中の発火は無視する。
        /// </summary>
        private void RouteAllocationCheckBox_OnChanged(
            object? sender,
            RoutedEventArgs e)
        {
            // IsLoaded stays false until the control has been loaded into the visual tree, so
            // Checked or Unchecked events raised while XAML values are applied do not cause a
            // save.
            if (!IsLoaded)
            {
                // ロード前（InitializeComponent中など）はタイミングが違うため無視する
                return;
            }

            // The view model does the saving with the store it was given, so this handler writes
            // nothing itself.
            _viewModel.SaveRouteAllocationSetting();
        }

        /// <summary>
        /// 作成対象モードに応じたObjectDragStretchの応用/ドメイン依存性を組み立てる。
        /// </summary>
        private static (ObjectDragStretchRouteApplicationService, IObjectDragStretchDirectionSelector) CreateStretchService(ObjectDragStretchToolMode toolMode)
        {
            // Unit of Work 実装
            var unitOfWork = new ObteRo.Infrastructure.UnitOfWork.RevitUnitOfWork(Utils.RevitApi.Doc);

            // リポジトリインスタンス作成
            var guidelineRepository = new ObteRo.Infrastructure.Guideline.GuidelineRepository(Utils.RevitApi.Doc);

            // One connector repository and one shape reader are shared by the duct, joiner and
            // unit repositories and by the routing component repository, so all of them work
            // through the same instances.
            var connectorRepository = new ConnectorRepository(Utils.RevitApi.Doc);
            var componentModelReader = new ObteRo.Infrastructure.StructuralComponent.ComponentModelReader(Utils.RevitApi.Doc);
            var componentTypeReader = new ObteRo.Infrastructure.StructuralComponent.ComponentTypeReader(Utils.RevitApi.Doc);
            var componentShapeReader = new ObteRo.Infrastructure.StructuralComponent.ComponentShapeReader(Utils.RevitApi.Doc);
            var ductRepository = new ObteRo.Infrastructure.Busduct.DuctRepository(Utils.RevitApi.Doc, componentShapeReader, connectorRepository);
            var joinerRepository = new ObteRo.Infrastructure.Joiner.JoinerRepository(Utils.RevitApi.Doc, componentShapeReader, connectorRepository);
            var unitRepository = new ObteRo.Infrastructure.Unit.UnitRepository(Utils.RevitApi.Doc, componentShapeReader, connectorRepository);
            var uncategrizedComponentRepository = new ObteRo.Infrastructure.UncategorizedComponent.UncategorizedComponentRepository(Utils.RevitApi.Doc);
            // Aggregates all the readers and repositories above and takes Uidoc rather than Doc;
            // it feeds the initial selection selector, the coordination service and the final
            // application service.
            var routingComponentRepository = new ObteRo.Infrastructure.Routing.RoutingComponentRepository(Utils.RevitApi.Uidoc, connectorRepository, componentModelReader, componentTypeReader, componentShapeReader, ductRepository, joinerRepository, unitRepository, uncategrizedComponentRepository);
            // Goes into the final service and, only in HdChainV2 mode, also into the V2 initial
            // selection service.
            var stretchComponentRepository = new StretchComponentRepository(Utils.RevitApi.Doc);
            // 作成対象モードに応じて、影響アンカー起点の選択経路を切り替える
            IObjectDragStretchInitialSelectionSelector objectDragStretchInitialSelectionSelector =
                toolMode != ObjectDragStretchToolMode.HdChainV2
                    // HD?(v1)は部品1つ選択後にその影響部品を起点とする
                    ? new ObteRo.Infrastructure.Routing.ObjectDragStretchInitialSelectionSelector(routingComponentRepository)
                    // HD?(v2)は対象部品1つを選択し、1つ以上のアンカーを影響部品として追加していく
                    : new ObteRo.Application.Routing.ObjectDragStretchV2InitialSelectionApplicationService(
                        new ObteRo.Infrastructure.Routing.ObjectDragStretchV2StartComponentPicker(
                            Utils.RevitApi.Uidoc,
                            componentShapeReader),
                        routingComponentRepository,
                        stretchComponentRepository
                    );

            // 面ベースの始点算出ストラテジー生成クラスインスタンス作成
            var stretchPathBuilder = new StretchPathBuilder(
                new ObteRo.Infrastructure.StretchRouting.StretchConnectionPointStrategyFactory()
            );

            // 水平/垂直ガイドライン値取得処理のサービスインスタンス作成
            var guidelineApplicationService = new ObteRo.Application.Guideline.GuidelineApplicationService(guidelineRepository);

            // コネクタ集合部品状態取得処理のサービスインスタンス作成
            var connectorComponentApplicationService = new ObteRo.Application.ConnectorComponent.ConnectorComponentApplicationService(joinerRepository, unitRepository);

            // バスダクト情報取得処理のサービスインスタンス作成
            var busductApplicationService = new ObteRo.Application.Busduct.BusductApplicationService(ductRepository);

            // 単位換算情報処理のサービスインスタンス作成
            var unitConversionApplicationService = new ObteRo.Application.Unit.UnitConversionApplicationService(connectorComponentApplicationService, busductApplicationService, connectorRepository);
            // Takes the same three inputs as the general unit conversion service and is passed
            // alongside it to both the elbow-route service and the coordination service.
            var shvHdStartUnitConversionApplicationService = new ObteRo.Application.Routing.ShvHdStartUnitConversionApplicationService(connectorComponentApplicationService, busductApplicationService, connectorRepository);

            // SHVエルボング経路生成処理のサービスインスタンス作成
            var shvElbowRouteApplicationService = new ObteRo.Application.Routing.ShvElbowRouteApplicationService(connectorComponentApplicationService, busductApplicationService, unitConversionApplicationService, connectorRepository, shvHdStartUnitConversionApplicationService);

            // 配管経路調整処理のサービスインスタンス作成
            var busductModelInfoStore = new Services.Routing.Settings.BusductModelInfoJsonStore();
            // BusductHdLengthRuleResolver is a lambda over the JSON store created just above, so
            // GetRule runs each time the resolver is invoked with a model.
            var routingCoordinationApplicationService = new ObteRo.Application.Routing.RoutingCoordinationApplicationService(connectorComponentApplicationService, busductApplicationService, connectorRepository, routingComponentRepository, unitConversionApplicationService, shvHdStartUnitConversionApplicationService, shvElbowRouteApplicationService)
            {
                BusductHdLengthRuleResolver = model => busductModelInfoStore.GetRule(model),
            };

            // 経路候補プレビュー生成クラスインスタンス作成
            var stretchRoutePreviewCreator = new StretchRoutePreviewCreator(
                Utils.RevitApi.Doc,
                routingCoordinationApplicationService,
                busductApplicationService,
                connectorComponentApplicationService,
                stretchPathBuilder);

            // ObjectDragStretch用の方向選択クラスインスタンス作成
            var objectDragStretchDirectionSelector = new ObteRo.Services.Routing.Stretch.ObjectDragStretchDirectionSelector(
                Utils.RevitApi.Uiapp,
                stretchRoutePreviewCreator.CreateDisplayOnlyPreview,
                stretchRoutePreviewCreator.CreateDisplayOnlyCommittedPreview,
                stretchRoutePreviewCreator);

            // 経路生成処理クラスインスタンス作成
            var stretchRouteCreator = new StretchRouteCreator(
                busductApplicationService,
                connectorComponentApplicationService,
                routingCoordinationApplicationService);

            // 通知UseCaseインスタンス作成（Application層からダイアログ呼び出し用）
            var notificationService = new ObteRo.Infrastructure.Notification.NotificationService();

            // The path builder reaches this service both directly and inside the preview creator,
            // and the preview creator both directly and inside the direction selector, so each
            // graph uses single shared instances of them.
            var stretchService = new ObteRo.Application.Routing.ObjectDragStretchRouteApplicationService(
                unitOfWork,
                guidelineApplicationService,
                routingComponentRepository,
                objectDragStretchInitialSelectionSelector,
                routingCoordinationApplicationService,
                busductApplicationService,
                connectorComponentApplicationService,
                objectDragStretchDirectionSelector,
                stretchRoutePreviewCreator,
                stretchPathBuilder,
                stretchComponentRepository,
                stretchRouteCreator,
                ductRepository,
                connectorRepository,
                notificationService);

            // The direction selector is returned alongside the service, though both callers in
            // this class keep only the service.
            return (stretchService, objectDragStretchDirectionSelector);
        }
    }
}
