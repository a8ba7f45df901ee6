/*
 * Lays out a bus duct route by driving two factories and reading their shared lists. Each new bus
 * duct starts at the newest connector in the connector factory, and each new joiner goes between
 * consecutive route points. Every step reads the last entries of those lists, so a starting
 * connector must exist before placement, and entries are appended in route order. The class also
 * pulls the end of the previous run to the fitting that follows it. It passes the newest joiners
 * and bus duct to an optional unit conversion service and links Revit connectors between the
 * collected bus ducts and fittings.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent.Interfaces;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;

namespace ObteRo.Models.StructuralComponent
{
    internal class BusDuctConnectorFactory
    {
        private readonly BusDuctFactory _busDuctFactory;
        private readonly ConnectorFactory _connectorFactory;
        /// <summary>
        /// This is null when the two-argument constructor is used, and both conversion methods then
        /// return without doing anything.
        /// </summary>
        private readonly IUnitConversionService? _unitConversionService;
        /// <summary>
        /// Applied only when route allocation is enabled. Null leaves the length rule out of
        /// segmentation.
        /// </summary>
        public BusductHdLengthRuleValueObject? HdLengthRule { get; set; }

        // 単位変換サービスを指定するコンストラクタ。
        public BusDuctConnectorFactory(BusDuctFactory busDuctFactory, ConnectorFactory connectorFactory, IUnitConversionService unitConversionService)
        {
            _busDuctFactory = busDuctFactory;
            _connectorFactory = connectorFactory;
            _unitConversionService = unitConversionService;
        }

        // 引数を2つにしたコンストラクタ。単位変換サービスは設定しない。
        public BusDuctConnectorFactory(BusDuctFactory busDuctFactory, ConnectorFactory connectorFactory)
        {
            _busDuctFactory = busDuctFactory;
            _connectorFactory = connectorFactory;
        }

        // バスダクトを作成し、配管継手を作成する。
        public void CreateBusDuctAndPJ(XYZ startPoint, XYZ endPoint, List<XYZ> connectionPoints, Connector? busductConnector = null, bool isRouteAllocationEnabled = true)
        {
            // 始点バスダクト長さ調整
            if (busductConnector != null) AdjustStartBusductLength(busductConnector);
            
            // バスダクトと配管継手を配置
            PlaceBusDuctAndJoiners(startPoint, endPoint, connectionPoints, isRouteAllocationEnabled);
        }

        // 始点バスダクトの長さを調整する。
        private void AdjustStartBusductLength(Connector busductConnector)
        {
            // Does nothing until both lists hold an entry. Otherwise the newest bus duct is
            // stretched or shortened so that its end sits on the primary connector origin of the
            // newest connector.
            if (_busDuctFactory.BusDucts.Count == 0 || _connectorFactory.Connectors.Count == 0) return;
            
            var busduct = _busDuctFactory.BusDucts[_busDuctFactory.BusDucts.Count - 1];
            var newBusductEndXYZ = _connectorFactory.Connectors[_connectorFactory.Connectors.Count - 1].PrimaryConnector.Origin;
            
            busduct.AdjustLength(newBusductEndXYZ, busductConnector);
        }

        // バスダクトと配管継手を配置する。
        private void PlaceBusDuctAndJoiners(XYZ startPoint, XYZ endPoint, List<XYZ> connectionPoints, bool isRouteAllocationEnabled)
        {
            // Segment ends come back as positions and are turned back into XYZ inside the loop.
            var start = new PositionValueObject(startPoint.X, startPoint.Y, startPoint.Z);
            var end = new PositionValueObject(endPoint.X, endPoint.Y, endPoint.Z);

            // With route allocation off, segmentation gets no maximum length, has splitting
            // disabled and gets no length rule. With it on, the cap is BusDuctFactory.MaxLength
            // and HdLengthRule applies.
            var segments = BusductSegmentationDomainService.CalculateSegments(
                start,
                end,
                maxLengthFt: isRouteAllocationEnabled ? (double?)BusDuctFactory.MaxLength : null,
                splitEnabled: isRouteAllocationEnabled,
                lengthRule: isRouteAllocationEnabled ? HdLengthRule : null);

            var i = 0;
            foreach (var e in segments)
            {
                var endXyz = new XYZ(e.End.X, e.End.Y, e.End.Z);
                // Appends to the caller's list, so after the loop the list holds every segment end
                // in order. The indexes Count - 1 and Count - 2 below read the current point and
                // the previous point.
                connectionPoints.Add(endXyz);

                // The first segment continues from the existing newest connector, so no joiner is
                // created for it.
                if (i == 0)
                {
                    _busDuctFactory.Create(
                        _connectorFactory.Connectors[_connectorFactory.Connectors.Count - 1],
                        connectionPoints[connectionPoints.Count - 1]);
                    
                    // バスダクトと配管継手の数が2以上であるか判定
                    if (_busDuctFactory.BusDucts.Count > 1 && _connectorFactory.Connectors.Count > 1)
                    {
                        // The run before the one just created is pulled to the primary origin of
                        // the newest connector, so the two runs meet at that fitting. With a
                        // single run there is nothing to trim.
                        var busduct = _busDuctFactory.BusDucts[_busDuctFactory.BusDucts.Count - 2];
                        var newBusductEndXYZ = _connectorFactory.Connectors[_connectorFactory.Connectors.Count - 1].PrimaryConnector.Origin;
                        
                        if (busduct.PrimaryConnector != null) // コネクタ情報が取得できない場合は処理をスキップ
                            busduct.AdjustLength(newBusductEndXYZ, busduct.PrimaryConnector);
                    }
                }
                else
                {
                    // Each later segment first places a joiner between the previous point and the
                    // current point, then starts a new run from that joiner. For example, three
                    // segments add two joiners and up to three runs.
                    _connectorFactory.CreateJoiner(
                        connectionPoints[connectionPoints.Count - 2],
                        connectionPoints[connectionPoints.Count - 1]);
                    _busDuctFactory.Create(
                        _connectorFactory.Connectors[_connectorFactory.Connectors.Count - 1],
                        connectionPoints[connectionPoints.Count - 1]);
                }

                i++;
            }
        }

        // バスダクトの単位変換を行う。
        public void ConvertUnit(XYZ selectedPoint)
        {
            if (_unitConversionService == null) return;
                if (_connectorFactory.Connectors.Count < 2) return;
                
                // Runs only when the two newest connectors are both joiners. They, the newest bus
                // duct and the selected point form the context, and the service may still refuse
                // the conversion.
                var joiner1 = _connectorFactory.Connectors[_connectorFactory.Connectors.Count - 2] as Joiner;
                if (joiner1 == null) return;
                
                var joiner2 = _connectorFactory.Connectors[_connectorFactory.Connectors.Count - 1] as Joiner;
                if (joiner2 == null) return;
                
                var busduct = _busDuctFactory.BusDucts[_busDuctFactory.BusDucts.Count - 1];
                
                // The service chooses the mode here, whereas the start-based variant fixes it to
                // Start.
                var mode = _unitConversionService.DetermineUnitMode();
                var context = new UnitConversionContext(joiner1, joiner2, busduct, selectedPoint, mode);
                if (!_unitConversionService.IsConvertible(context)) return;
                _unitConversionService.ConvertUnit(context);
        }

        // 始点バスダクト起点で単位変換を行う。
        public void ConvertUnitFromBusductStart(IBusductComponent startBusduct, XYZ selectedPoint)
        {
            if (_unitConversionService == null) return;
            if (startBusduct == null) return;

            if (_connectorFactory.Connectors.Count == 0) return;

            // The newest connector is the far joiner. The near joiner is looked up at the start
            // bus duct using the type and shape lookups of the connector factory.
            var joiner = _connectorFactory.Connectors[_connectorFactory.Connectors.Count - 1] as Joiner;
            if (joiner == null) return;

            // バスダクト始点に接続する継手（終端側）を探索する
            var startJoinerFactory = new JoinerFactory();
            var startJoiner = startJoinerFactory.FindJoinerAtStart(
                startBusduct,
                _connectorFactory.GetConnectorType,
                _connectorFactory.GetConnectorShape);

            if (startJoiner == null) return;

            var busduct = _busDuctFactory.BusDucts[_busDuctFactory.BusDucts.Count - 1];
            // Pairs the start joiner with the newest joiner and the newest bus duct, always in
            // Start mode.
            var context = new UnitConversionContext(
                startJoiner,
                joiner,
                busduct,
                selectedPoint,
                UnitConversionMode.Start);

            if (!_unitConversionService.IsConvertible(context)) return;

            _unitConversionService.ConvertUnit(context);
        }

        // バスダクト同士、バスダクトと継手を接続する。
        public void ConnectComponent(List<IBusductComponent> busducts, List<ConnectorBase> connectors)
        {
            // Links an alternating chain: the secondary of connector i to the primary of bus duct
            // i, and the primary of connector i+1 to the secondary of bus duct i. For example, two
            // ducts and three connectors give C0-B0-C1-B1-C2. With equal counts, the secondary of
            // the last duct stays unlinked. The connectors list must hold at least as many entries
            // as busducts.
            for (var i = 0; i < busducts.Count; ++i)
            {
                var newestConnector = connectors[i];
                var busduct = busducts[i];
                newestConnector.SecondaryConnector.ConnectTo(busduct.PrimaryConnector);
                if (i + 1 < connectors.Count)
                    connectors[i + 1].PrimaryConnector.ConnectTo(busduct.SecondaryConnector);
            }
        }

        // バスダクトと継手を始点バスダクト起点順で接続する。
        public void ConnectComponentFromBusductStart(List<IBusductComponent> busducts, List<ConnectorBase> connectors)
        {
            // 入力検証
            if (busducts == null || connectors == null) return;
            if (busducts.Count < 1 || connectors.Count == 0) return;

            // 始点バスダクト起点で走る配列順に合わせて接続する
            for (int i = 0; i < connectors.Count; ++i)
            {
                // Stops at the shorter list, so pairs beyond either count are left unlinked.
                if (i >= busducts.Count) break;

                var busduct = busducts[i];
                var nextBusduct = (i + 1) < busducts.Count ? busducts[i + 1] : null;
                var connector = connectors[i];

                // 各バスダクト端子を走る配列の手前または後ろの継手へ接続する
                var busductTerminal = GetTerminalConnector(busduct);
                var currentJoiner = connector.PrimaryConnector;
                // A link is made only when both ends exist and are still valid Revit objects. A
                // missing or invalid end skips only that link, and the loop goes on.
                if (busductTerminal?.IsValidObject == true && currentJoiner?.IsValidObject == true)
                {
                    busductTerminal.ConnectTo(currentJoiner);
                }

                // The order here is B0 terminal, C0, B1 primary, C1 and so on. The secondary of
                // connector i feeds the next duct, so the last connector is linked only on its
                // primary side.
                if (nextBusduct != null)
                {
                    var joinerToBusduct = connector.SecondaryConnector;
                    var nextBusductConnector = nextBusduct.PrimaryConnector;
                    if (joinerToBusduct?.IsValidObject == true && nextBusductConnector?.IsValidObject == true)
                    {
                        joinerToBusduct.ConnectTo(nextBusductConnector);
                    }
                }
            }
        }

        // バスダクトの片端コネクタを取得する。
        private Connector? GetTerminalConnector(IBusductComponent busduct)
        {
            // Prefers the secondary connector and falls back to the primary when the component has
            // no secondary.
            return busduct.SecondaryConnector ?? busduct.PrimaryConnector;
        }
    }
}
