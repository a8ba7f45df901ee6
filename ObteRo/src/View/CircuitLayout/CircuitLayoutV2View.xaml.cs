/*
 * Code-behind for the circuit layout pane: it builds a CircuitLayoutApplicationService from the
 * current Revit document and gives it to the view model that serves as the DataContext, together
 * with a circuit selector, an external event dispatcher, a settings store and a notification
 * service. StartWorkflow rebuilds the service and the selector before running, so they use the
 * document and UI document that RevitApi returns at that moment and not those from construction.
 * The button and checkbox handlers only forward to the view model. CreateService builds a new
 * graph on each call, in which one connector repository and one shape reader are shared by the
 * joiner, duct, unit and routing repositories.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using ObteRo.Application.Circuit;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Busduct;
using ObteRo.Application.Notification;
using ObteRo.Application.Routing;
using ObteRo.Application.Unit;
using ObteRo.Application.UnitOfWork;
using ObteRo.Domain.Circuit;
using ObteRo.Services.Routing.Settings;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.DockablePanes;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Routing;
using ObteRo.Domain.Unit;
using ObteRo.Domain.UncategorizedComponent;
using ObteRo.ExternalEvents;
using ObteRo.ViewModel;
using ObteRo.Infrastructure.Circuit;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Busduct;
using ObteRo.Infrastructure.Instance;
using ObteRo.Infrastructure.Joiner;
using ObteRo.Infrastructure.Notification;
using ObteRo.Infrastructure.Routing;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Infrastructure.Unit;
using ObteRo.Infrastructure.UncategorizedComponent;
using ObteRo.Infrastructure.UnitOfWork;
using ObteRo.Utils;

namespace ObteRo.View.CircuitLayout;

public partial class CircuitLayoutV2View
{
  private readonly CircuitLayoutV2ViewModel _viewModel;

  public CircuitLayoutV2View()
  {
    InitializeComponent();

    var externalEventDispatcher = new RevitExternalEventDispatcher();
    var commonSettingsStore = new DockablePaneCommonSettingsJsonStore();
    var service = CreateService();
    // This selector is bound to the UI document at construction; StartWorkflow replaces it with a
    // new one.
    IElectricalCircuitSelector selector = new ElectricalCircuitSelector(RevitApi.Uidoc);
    INotificationService notificationService = new NotificationService();
    _viewModel = new CircuitLayoutV2ViewModel(service, selector, externalEventDispatcher, commonSettingsStore, notificationService);
    DataContext = _viewModel;
  }

  public void StartWorkflow(RoutePaneManager paneMgr)
  {
    IElectricalCircuitSelector selector = new ElectricalCircuitSelector(RevitApi.Uidoc);
    // The service is refreshed first so that the initial route-allocation value and Run both act
    // on the current document.
    _viewModel.RefreshApplicationService(CreateService(), selector);
    _viewModel.ApplyInitialRouteAllocationEnabled();
    _viewModel.Run(paneMgr);
  }


  public void StopWorkflow()
  {
    _viewModel.StopWorkflow();
  }

  private void OnRoutingButtonClick(object sender, RoutedEventArgs e)
  {
    _viewModel.ExecuteRouting();
  }

  private void RouteAllocationCheckBox_OnChanged(object sender, RoutedEventArgs e)
  {
    // Ignores changes raised before the control is loaded, such as the initial value set by
    // binding, so only user changes are saved.
    if (!IsLoaded) return;
    _viewModel.SaveRouteAllocationSetting();
  }

  private static CircuitLayoutApplicationService CreateService()
  {
    // The document is read once, so every repository, reader and the unit of work built below work
    // on the same document.
    var doc = RevitApi.Doc;
    IUnitOfWork unitOfWork = new RevitUnitOfWork(doc);

    ICircuitRepository circuitRepository = new CircuitRepository(doc);

    IComponentShapeReader componentShapeReader = new ComponentShapeReader(doc);
    IComponentModelReader componentModelReader = new ComponentModelReader(doc);
    IComponentTypeReader componentTypeReader = new ComponentTypeReader(doc);

    // Kept as the concrete type and passed as one instance to the joiner, duct, unit and routing
    // repositories and to the application services below, so all of them share it.
    var connectorRepository = new ConnectorRepository(doc);

    IJoinerRepository joinerRepository = new JoinerRepository(
      doc,
      componentShapeReader,
      connectorRepository);

    IDuctRepository ductRepository = new DuctRepository(
      doc,
      componentShapeReader,
      connectorRepository);

    IElementRepository elementRepository = new ElementRepository(doc);

    IUnitRepository unitRepository = new UnitRepository(
      doc,
      componentShapeReader,
      connectorRepository);

    IUncategorizedComponentRepository uncategorizedRepository = new UncategorizedComponentRepository(doc);

    // Takes the UI document together with every component repository and reader built above, so it
    // must be created after all of them.
    IRoutingComponentRepository routingComponentRepository = new RoutingComponentRepository(
      RevitApi.Uidoc,
      connectorRepository,
      componentModelReader,
      componentTypeReader,
      componentShapeReader,
      ductRepository,
      joinerRepository,
      unitRepository,
      uncategorizedRepository);

    var connectorComponentApplicationService = new ConnectorComponentApplicationService(joinerRepository, unitRepository);
    var busductApplicationService = new BusductApplicationService(ductRepository);
    // Both conversion services are built from the same connector-component service, busduct
    // service and connector repository.
    var conversionService = new UnitConversionApplicationService(
      connectorComponentApplicationService,
      busductApplicationService,
      connectorRepository);

    var shvHdStartConversionService = new ShvHdStartUnitConversionApplicationService(
      connectorComponentApplicationService,
      busductApplicationService,
      connectorRepository);
    // Depends on both conversion services, so it is created after them.
    var shvElbowRouteService = new ShvElbowRouteApplicationService(
      connectorComponentApplicationService,
      busductApplicationService,
      conversionService,
      connectorRepository,
      shvHdStartConversionService);

    var busductModelInfoJsonStore = new BusductModelInfoJsonStore();
    var routingService =
      new RoutingCoordinationApplicationService(
        connectorComponentApplicationService,
        busductApplicationService,
        connectorRepository,
        routingComponentRepository,
        conversionService,
        shvHdStartConversionService,
        shvElbowRouteService)
      {
        BusductHdLengthRuleResolver = busductModelInfoJsonStore.GetRule
      };
    // The only repository here that is built without the document.
    ICircuitLayoutSpecRepository circuitLayoutSpecRepository = new CircuitLayoutSpecRepository();
    ICircuitLayoutRatedVoltageRepository circuitLayoutRatedVoltageRepository = new CircuitLayoutRatedVoltageRepository(
      doc);

    // The unit of work and the routing service are the only parts of the graph that reach the
    // returned service directly; the rest reach it through the repositories and routing service.
    return new CircuitLayoutApplicationService(
      unitOfWork,
      circuitRepository,
      joinerRepository,
      elementRepository,
      routingService,
      circuitLayoutSpecRepository,
      circuitLayoutRatedVoltageRepository);
  }
}
