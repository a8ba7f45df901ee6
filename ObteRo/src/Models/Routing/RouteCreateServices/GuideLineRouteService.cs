/*
 * Builds a busduct segment in guide-line mode. Each public method first asks the user to pick an
 * element or a point; a cancel clears the guides and returns false. It then opens a transaction,
 * works out the start point from the last connector, and turns the pick into an end point with
 * ResolveEndPoint. CreateBusDuctAndPJ then adds the segment. The methods differ in how the start
 * is prepared: the first route uses the existing last connector, the busduct route first adds a
 * joiner and converts the picked busduct, and the next route first adds a joiner and converts at
 * the click. The factories and the connection-point list are shared with the caller.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Models.Guideline;
using ObteRo.Models.StructuralComponent;
using ObteRo.Utils;
using static ObteRo.Utils.RevitApi;

namespace ObteRo.Models.Routing.RouteCreateServices
{
    class GuideLineRouteService
    {
        private GuidelineFactory _guidlineFactory;
        private BusDuctFactory _busDuctFactory;
        private BusDuctConnectorFactory _busDuctConnectorFactory;
        private ConnectorFactory _connectorFactory;
        /// <summary>
        /// This is the caller's list instance, so points added here are seen by the caller and by
        /// the other route service.
        /// </summary>
        private List<XYZ> _connectionPoints;
        /// <summary>
        /// The callback opens its own transaction, so every catch block rolls back first and calls
        /// it afterwards.
        /// </summary>
        private Action _clearGuides;

        public GuideLineRouteService(
    GuidelineFactory guidlineFactory,
    BusDuctFactory busDuctFactory,
    BusDuctConnectorFactory busDuctConnectorFactory,
    ConnectorFactory connectorFactory,
    List<XYZ> connectionPoints,
    Action clearGuides)
        {
            _guidlineFactory = guidlineFactory;
            _busDuctFactory = busDuctFactory;
            _busDuctConnectorFactory = busDuctConnectorFactory;
            _connectorFactory = connectorFactory;
            _connectionPoints = connectionPoints;
            _clearGuides = clearGuides;
        }

        /// <summary>
        /// 起点とする部品（エンドコンポーネント）のコネクタが造る垂直断面に直交するBusDuct、ダクトが作図できるよう接続部品を組み込む
        /// BusDuctコネクタ選択
        /// </summary>
        public bool CreateFirstRoute(Func<bool> getIsClickMode, Func<double> getRouteLengthMm, Func<bool> getIsRouteAllocationEnabled)
        {
            UIDocument uidoc = Uiapp.ActiveUIDocument;
            Reference busDuctSelected;
            try
            {
                // This pick takes a whole element, while the other two methods pick a point on an
                // element. Only the global point of the pick is used.
                busDuctSelected = uidoc.Selection.PickObject(ObjectType.Element);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                _clearGuides();
                return false;
            }

            XYZ clickPoint = busDuctSelected.GlobalPoint;

            using (Transaction transaction = new Transaction(uidoc.Document, "FirstCreateRoute"))
            {
                try
                {
                    transaction.Start();
                    // The new segment starts at the secondary connector of the last connector, so
                    // the factory must already hold one.
                    XYZ startPoint = _connectorFactory.Connectors[_connectorFactory.Connectors.Count - 1].SecondaryConnector.Origin;

                    bool isClick = getIsClickMode();
                    double routeLength = getRouteLengthMm();

                    // UI依存はここで解決して渡す（CreateBusDuctAndPJはUIを持たない）
                    XYZ endPoint = ResolveEndPoint(startPoint, clickPoint, isClick, routeLength);
                    // When the length is too short, false is returned without Commit. Leaving the
                    // using block without committing discards the transaction's changes.
                    if (endPoint is null)
                    {
                        _guidlineFactory.ClearGuideLines();
                        return false;
                    }

                    // A null connector argument tells CreateBusDuctAndPJ there is no starting
                    // busduct connector, unlike CreateBusductRoute, which passes the picked one.
                    _busDuctConnectorFactory.CreateBusDuctAndPJ(startPoint, endPoint, _connectionPoints,null, getIsRouteAllocationEnabled());
                    _guidlineFactory.ClearGuideLines();
                    transaction.Commit();
                    return true;
                }
                catch (Exception exc)
                {
                    SafeRollback(transaction);
                    _clearGuides();
                    TaskDialog.Show("Error", exc.ToString());
                    return false;
                }
            }
        }
        public bool CreateBusductRoute(Func<bool> getIsClickMode, Func<double> getRouteLengthMm, Func<bool> getIsRouteAllocationEnabled, Connector busductConnector)
        {
            UIDocument uidoc = Uiapp.ActiveUIDocument;
            Reference busDuctSelected;
            try
            {
                busDuctSelected = uidoc.Selection.PickObject(ObjectType.PointOnElement);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                _clearGuides();
                return false;
            }

            XYZ clickPoint = busDuctSelected.GlobalPoint;

            using (Transaction transaction = new Transaction(uidoc.Document, "FirstCreateBusductRoute"))
            {
                try
                {
                    transaction.Start();
                    IBusductComponent selectedBusduct = _busDuctFactory.GetBusductByConnector(busductConnector);
                    // A missing busduct throws here, and the catch below turns it into a rollback
                    // and an error dialog.
                    if (selectedBusduct is null) throw new ArgumentNullException("selectedBusduct");

                    // A joiner is placed from the last connection point toward the click, and the
                    // selected busduct is converted. The new last connector's secondary origin
                    // then becomes the segment start.
                    _connectorFactory.CreateJoiner(_connectionPoints[_connectionPoints.Count - 1], clickPoint, busductConnector);
                    _busDuctConnectorFactory.ConvertUnitFromBusductStart(selectedBusduct, clickPoint);

                    XYZ busductEndPoint = _connectorFactory.Connectors[_connectorFactory.Connectors.Count - 1].SecondaryConnector.Origin;

                    bool isClick = getIsClickMode();
                    double routeLength = getRouteLengthMm();

                    // UI依存はここで解決して渡す（CreateBusDuctAndPJはUIを持たない）
                    XYZ endPoint = ResolveEndPoint(busductEndPoint, clickPoint, isClick, routeLength);
                    if (endPoint is null)
                    {
                        _guidlineFactory.ClearGuideLines();
                        return false;
                    }

                    _busDuctConnectorFactory.CreateBusDuctAndPJ(busductEndPoint, endPoint, _connectionPoints, busductConnector, getIsRouteAllocationEnabled());
                    _guidlineFactory.ClearGuideLines();
                    transaction.Commit();
                    return true;
                }
                catch (Exception exc)
                {
                    SafeRollback(transaction);
                    _clearGuides();
                    TaskDialog.Show("Error", exc.ToString());
                    return false;
                }
            }
        }

        public bool CreateNextRoute(Func<bool> getIsClickMode, Func<double> getRouteLengthMm, Func<bool> getIsRouteAllocationEnabled)
        {
            UIDocument uidoc = Uiapp.ActiveUIDocument;
            Reference busDuctSelected;
            try
            {
                busDuctSelected = uidoc.Selection.PickObject(ObjectType.PointOnElement);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                _clearGuides();
                return false;
            }
            XYZ clickPoint = busDuctSelected.GlobalPoint;

            using (Transaction transaction = new Transaction(uidoc.Document, "LoopCreateRoute"))
            {
                try
                {
                    transaction.Start();
                    // The joiner runs from the previous end point toward the click. Its secondary
                    // connector then becomes the start of this segment.
                    _connectorFactory.CreateJoiner(_connectionPoints[_connectionPoints.Count - 1], clickPoint);

                    _busDuctConnectorFactory.ConvertUnit(clickPoint);

                    XYZ startPoint = _connectorFactory.Connectors[_connectorFactory.Connectors.Count - 1].SecondaryConnector.Origin;

                    bool isClick = getIsClickMode();
                    double routeLength = getRouteLengthMm();

                    XYZ endPoint = ResolveEndPoint(startPoint, clickPoint, isClick, routeLength);
                    if (endPoint is null)
                    {
                        _guidlineFactory.ClearGuideLines();
                        return false;
                    }

                    _busDuctConnectorFactory.CreateBusDuctAndPJ(startPoint, endPoint, _connectionPoints,null, getIsRouteAllocationEnabled());
                    _guidlineFactory.ClearGuideLines();
                    transaction.Commit();
                    return true;
                }
                catch (Exception exc)
                {
                    SafeRollback(transaction);
                    _clearGuides();
                    TaskDialog.Show("Error", exc.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// In click mode the picked point is the end point. Otherwise the pick gives only a
        /// direction, and the length is the configured millimetre length converted to feet, less
        /// the distance the start has already moved along that direction from the last connection
        /// point.
        /// </summary>
        private XYZ ResolveEndPoint(XYZ start, XYZ targetOrDirPoint, bool isClickMode, double routeLengthMm)
        {
            if (isClickMode)
            {
                return targetOrDirPoint;
            }

            // 方向点
            XYZ dirVec = targetOrDirPoint - start;
            // If the start and the pick are the same point, there is no direction, so an exception
            // is thrown and reported by the calling method's catch block.
            if (dirVec.GetLength() <= 1e-9)
                throw new InvalidOperationException("方向が取得できません（始点とクリック点が同一点）。");

            XYZ dir = dirVec.Normalize();

            // mm -> feet
            double lengthFeet = routeLengthMm / RevitUnitConstants.FeetToMillimeter;
            if (lengthFeet <= 1e-9)
                throw new InvalidOperationException("長さが無効です。");

            // ★始点が「前の終点(connectionPoints[last])」から dir 方向に何mmズレているか
            double shiftFeet = 0.0;
            if (_connectionPoints != null && _connectionPoints.Count > 0)
            {
                var guideThis = _connectionPoints[_connectionPoints.Count - 1];
                // The offset is the projection of (start − last point) onto dir, taken as an
                // absolute value. For example, a 10 ft route with the start 1.5 ft ahead of the
                // last point leaves 8.5 ft.
                shiftFeet = Math.Abs((start - guideThis).DotProduct(dir));
            }

            // 必要なのは残り分だけ
            double remainingFeet = lengthFeet - shiftFeet;

            // A length used up by the joiner shift is reported to the user, and null is returned
            // instead of an exception.
            if(remainingFeet <= 0)
            {
                TaskDialog.Show("Error", "ルート長さが短く作図ができません");
                return null;
            }

            return start + dir * remainingFeet;
        }

        private void SafeRollback(Transaction transaction)
        {
            // StartしていないTransactionをRollBackしないようにガード
            try
            {
                // A failed rollback is shown in a dialog and not rethrown, so the caller's cleanup
                // and error dialog still run.
                transaction.RollBack();
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Rollback Error", ex.ToString());
            }
        }



    }
}
