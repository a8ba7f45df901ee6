/*
 * Drives busduct route creation in the active Revit document. SelectStructuralComponent runs
 * first: it picks the start connector, draws guide lines and records the first connection point.
 * CreateFirstRoute and CreateNextRoute then pass each segment to the guide-line or surface
 * service, chosen by the "RouteMode" application resource. ConfirmAndFinish clears the guides and
 * joins the accumulated busducts and connectors. All of these steps share the factories, the
 * connection-point list and the duct-start state held here.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Models.Guideline;
using ObteRo.Models.StructuralComponent;
using ObteRo.Models.StructuralComponent.Interfaces;
using ObteRo.Services.Routing.Settings;
using ObteRo.Utils;
using static ObteRo.Utils.RevitApi;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.StructuralComponent;


namespace ObteRo.Models.Routing.RouteCreateServices
{
    class CreateRoute
    {

        /// <summary>
        /// The factories are created once per instance, and the same objects are passed to both
        /// route services so that every step adds to the same busduct and connector collections.
        /// </summary>
        private readonly GuidelineFactory _guidlineFactory = new GuidelineFactory();
        private readonly ComponentFactory _componentFactory = new ComponentFactory();
        private readonly BusDuctFactory _busDuctFactory = new BusDuctFactory();
        private readonly ConnectorFactory _connectorFactory = new ConnectorFactory();
        private readonly BusDuctConnectorFactory _busDuctConnectorFactory;
        private readonly IUnitConversionService _unitConversionService;
        /// <summary>
        /// This one list instance is handed to both services, so points they append are what
        /// CreateNextRoute reads as the last point.
        /// </summary>
        private readonly List<XYZ> _connectionPoints = new List<XYZ>();

        private readonly GuideLineRouteService _guideLineService;
        private readonly SurfaceRouteService _surfaceService;
        private readonly SelectionService _selectionService;
        private readonly CreateRouteDirectionSlectService _routeSelectionService;
        private readonly IntersectionService _intersectionService;
        private readonly ConnectorAxisService _connectorAxisService;
        private readonly RoutePreviewService _routePreviewService;


        /// <summary>
        /// Set by SelectStructuralComponent when the picked element's "タイプ" parameter is DUCT.
        /// CreateFirstRoute and ConfirmAndFinish use it to pick the busduct-start path.
        /// </summary>
        private bool _isDuctStart; //ダクトから開始か否か
        private Connector _startBusductConnector;

        public CreateRoute()
        {
            // interface
            IUpstreamConnectorResolver upstreamConnectorResolver = new UpstreamConnectorResolver();

            // service
            _unitConversionService = new UnitConversionService(_busDuctFactory, _connectorFactory, upstreamConnectorResolver);
            // The HD length rule for the EBD model is loaded from the JSON store when the instance
            // is built, not on each route.
            _busDuctConnectorFactory = new BusDuctConnectorFactory(_busDuctFactory, _connectorFactory, _unitConversionService)
            {
                HdLengthRule = ResolveEbdLengthRule()
            };

            // ClearGuides is passed as a delegate so the services can remove guides after a cancel
            // or an error. Because ClearGuides opens its own transaction, the services call it
            // only after their own transaction has ended.
            _guideLineService = new GuideLineRouteService(
                _guidlineFactory,
                _busDuctFactory,
                _busDuctConnectorFactory,
                _connectorFactory,
                _connectionPoints,
                ClearGuides);

            _selectionService = new SelectionService();
            _routeSelectionService = new CreateRouteDirectionSlectService();
            _intersectionService = new IntersectionService();
            _connectorAxisService = new ConnectorAxisService();
            _routePreviewService = new RoutePreviewService();

            _surfaceService = new SurfaceRouteService(
                _guidlineFactory,
                _busDuctFactory,
                _busDuctConnectorFactory,
                _connectorFactory,
                _connectionPoints,
                ClearGuides,
                _selectionService,
                _routeSelectionService,
        _intersectionService,
                _connectorAxisService,
                _routePreviewService);

        }

        private BusductHdLengthRuleValueObject ResolveEbdLengthRule()
        {
            // Builds a new store on each call and asks it for the EBD model's rule.
            BusductModelInfoJsonStore store = new();
            return store.GetRule(ComponentModel.EBD);
        }

        /// <summary>
        /// clearGuides
        /// </summary>
        public void ClearGuides()
        {
            // Runs in a separate transaction. Callers therefore end or roll back any transaction
            // they hold before calling this, because Revit does not allow a second transaction to
            // start while one is open.
            try
            {
                using (Transaction transaction = new Transaction(Uiapp.ActiveUIDocument.Document, "ClearGuideLines (cleanup)"))
                {
                    transaction.Start();
                    _guidlineFactory.ClearGuideLines();
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                // Errors are shown in a dialog and not rethrown, so a cleanup failure does not end
                // the caller's flow.
                TaskDialog.Show("Error", ex.ToString());
            }
        }

        /// <summary>
        /// 開始部品のコネクタを選択し、ガイドを表示
        /// </summary>
        public bool SelectStructuralComponent()
        {
            Document revitDocument = Uiapp.ActiveUIDocument.Document;

            using (Transaction transaction = new Transaction(revitDocument, "SelectStructuralComponent"))
            {
                try
                {
                    transaction.Start();

                    // The pick happens inside an open transaction, so the guide lines created
                    // below are part of the same commit.
                    Reference selectedElementRef =
                        Uiapp.ActiveUIDocument.Selection.PickObject(ObjectType.Element);

                    Element selectedElement = revitDocument.GetElement(selectedElementRef);
                    XYZ hitPoint = selectedElementRef.GlobalPoint;
                    // Picks the connector of the selected element that lies closest to the clicked
                    // point.
                    Connector startPrimaryConnector = _componentFactory
                        .GetNearestConnerctorPoint(selectedElement, hitPoint);

                    if (startPrimaryConnector == null)
                    {
                        // The transaction is rolled back before ClearGuides, which must start its
                        // own transaction.
                        transaction.RollBack();
                        ClearGuides();
                        TaskDialog.Show("Oops!", "選択した要素に有効なコネクタが見つかりませんでした。");
                        return false;
                    }

                    FamilyInstance hostInstance = startPrimaryConnector.Owner as FamilyInstance;
                    if (hostInstance == null)
                        throw new InvalidOperationException("FamilyInstanceが取得できませんでした。");
                     
                    // 部品がボックス回路かを判定する項目名を設定
                    string boxType = RevitUtilities.GetStringParam(hostInstance, "タイプ");
                    if (string.IsNullOrWhiteSpace(boxType))
                        throw new InvalidOperationException("インスタンスパラメータの「タイプ」項目が設定されていません。");

                    // A DUCT start gets orthogonal guides at the connector origin, and the
                    // connector and its busduct are kept for the busduct-start route. Any other
                    // component gets a guide along its connector and becomes the connector
                    // factory's routing origin.
                    if(string.Equals(boxType, "DUCT", StringComparison.OrdinalIgnoreCase))
                    {
                        _guidlineFactory.CreateOrthogonalGuideLines(startPrimaryConnector.Origin);

                        _isDuctStart = true;
                        _startBusductConnector = startPrimaryConnector;

                        IBusductComponent busduct = _busDuctFactory.GetBusductByConnector(startPrimaryConnector);
                        if (busduct != null)
                        {
                            _busDuctFactory.Add(busduct);
                        }
                    }
                    else
                    {
                        _guidlineFactory.CreateNormalGuideLine(startPrimaryConnector);
                        _connectorFactory.SetRoutingOrigin(startPrimaryConnector);

                        _isDuctStart = false;
                        _startBusductConnector = null;
                    }

                    // The start origin becomes the first connection point. CreateNextRoute and the
                    // services read the last entry of this list as the next start.
                    _connectionPoints.Add(startPrimaryConnector.Origin);

                    string modelName = selectedElement.Name;
                    // Both factories receive the "E-BD" family symbols that match the selected
                    // element's name.
                    _busDuctFactory.SetFamilySymbols(RevitUtilities.GetBusDuctFamilySymbols("E-BD", modelName));
                    _connectorFactory.SetFamilySymbols(RevitUtilities.GetBusDuctFamilySymbols("E-BD", modelName));

                    transaction.Commit();
                    return true;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // A cancelled pick commits the still-empty transaction and then clears any
                    // guides, so it is reported as false without an error dialog.
                    transaction.Commit();
                    ClearGuides();
                    return false;
                }
                catch (Exception ex)
                {
                    // The rollback is wrapped so that a failure there cannot hide the original
                    // exception shown below.
                    try { transaction.RollBack(); } catch { }
                    ClearGuides();
                    TaskDialog.Show("Error", ex.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// BusDuctコネクタ選択
        /// </summary>
        public bool CreateFirstRoute( Func<bool>  getIsClickMode, Func<double> getRouteLengthMm, Func<bool> getIsRouteAllocationEnabled)
        {
            // The mode comes from the WPF application resources. It falls back to "GuideLine" when
            // there is no application or the resource is not a string.
            var routeMode = System.Windows.Application.Current?.Resources["RouteMode"] as string ?? "GuideLine";

            // The busduct-start route is used only for the very first segment: the start was a
            // DUCT and no connector has been created yet.
            if (_isDuctStart && _startBusductConnector != null && _connectorFactory.Connectors.Count == 0)
            {
                if (routeMode == "Surface")
                {
                    return _surfaceService.CreateBusductRoute(
                        getIsClickMode,
                        getRouteLengthMm,
                        getIsRouteAllocationEnabled,
                        _startBusductConnector);
                }
                return _guideLineService.CreateBusductRoute(
                    getIsClickMode,
                    getRouteLengthMm,
                    getIsRouteAllocationEnabled,
                    _startBusductConnector);
            }
            if (routeMode == "Surface")
            {
                return _surfaceService.CreateFirstRoute(getIsClickMode, getRouteLengthMm, getIsRouteAllocationEnabled);
            }

            return _guideLineService.CreateFirstRoute(getIsClickMode, getRouteLengthMm, getIsRouteAllocationEnabled);
        }

        public bool CreateNextRoute(
    Func<bool> getIsClickMode,
    Func<double> getRouteLengthMm,
    Func<bool> getIsRouteAllocationEnabled)
        {
            Document doc = Uiapp.ActiveUIDocument.Document;

            using (Transaction transaction = new Transaction(doc, "CreateGuideLines"))
            {
                transaction.Start();
                // Orthogonal guides are drawn at the last connection point in their own committed
                // transaction, before the service starts its pick. This requires
                // SelectStructuralComponent to have added at least one point.
                _guidlineFactory.CreateOrthogonalGuideLines(_connectionPoints[_connectionPoints.Count - 1]);
                transaction.Commit();
            }

            var app = System.Windows.Application.Current;
            var routeMode = app?.Resources["RouteMode"] as string ?? "GuideLine";

            if (routeMode == "Surface")
            {
                return _surfaceService.CreateNextRoute(getIsClickMode, getRouteLengthMm, getIsRouteAllocationEnabled);
            }

            return _guideLineService.CreateNextRoute(getIsClickMode, getRouteLengthMm, getIsRouteAllocationEnabled);
        }

        public void ConfirmAndFinish()
        {
            Document doc = Uiapp.ActiveUIDocument.Document;

            using (Transaction t = new Transaction(doc, "confirm"))
            {
                t.Start();
                _guidlineFactory.ClearGuideLines();
                // Regenerate runs after the guides are removed and before the connection step, so
                // the connection works on up-to-date geometry.
                doc.Regenerate();

                // There is one more busduct than connectors, or the route began from a duct with
                // at least one busduct. For example, 3 busducts and 2 connectors take the
                // busduct-start joining. 3 busducts and 3 connectors take ConnectComponent, unless
                // the route began from a duct.
                if (_busDuctFactory.BusDucts.Count == _connectorFactory.Connectors.Count + 1 ||
                    _isDuctStart && _busDuctFactory.BusDucts.Count > 0)
                {
                    _busDuctConnectorFactory.ConnectComponentFromBusductStart(
                        _busDuctFactory.BusDucts,
                        _connectorFactory.Connectors);
                }
                else
                {
                    _busDuctConnectorFactory.ConnectComponent(
                        _busDuctFactory.BusDucts,
                        _connectorFactory.Connectors);
                }

                t.Commit();
            }
        }
    }
}
