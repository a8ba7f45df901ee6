/*
 * Joins building elements by their connectors, one pair per round, until the user cancels. Each
 * round runs in its own transaction. The user picks the element to keep fixed and then the element
 * to attach, and the nearest unused connector on each is found. The whole connected network of the
 * second element is then rotated and moved as one rigid block so its connector faces and meets the
 * first, and the two connectors are joined. Family and type names of every committed pair are
 * collected for the usage session log. Cancelling closes that log, and any other error is shown
 * and reported with the names of the selected elements.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.SelectFilter;
using ObteRo.Utils;
using ObteRo.Infrastructure.Family;

namespace ObteRo.Services.EditRoute
{
    // ---------------------------
    //  「接続」コマンド処理
    //  UIからの呼び出しはここに来る
    // ---------------------------
    internal class ConnectHandler
    {
        /// <summary>
        /// Identifies this command in every session-log call: begin, end and error.
        /// </summary>
        private const string CommandName = "接続";
        /// <summary>
        /// Tolerance in radians, used by RotateToOppose to detect directions that are already
        /// opposite or already parallel.
        /// </summary>
        private const double AngleTolerance = 1e-06;

        /// <summary>
        /// All work and all exception handling happen in Connect, whose loop only ends when the
        /// user cancels or an error occurs.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            Connect(uiapp);
        }

        /// <summary>
        /// pivot周りに、moverDirection と anchorDirection が向かい合う(180度)ように、
        /// 移動対象の要素集合全体を回転させる。
        /// </summary>
        private static void RotateToOppose(
            Document document,
            ICollection<ElementId> rigidElementIds,
            XYZ pivot,
            XYZ moverDirection,
            XYZ anchorDirection,
            XYZ parallelAxisFallback)
        {
            const double Pi = System.Math.PI;
            // AngleTo gives a value from 0 to π, so the checks below need only look at those two
            // ends.
            double angle = moverDirection.AngleTo(anchorDirection);
            // Directions already within tolerance of 180° apart need no rotation.
            if (Math.Abs(angle - Pi) <= AngleTolerance)
            {
                return;
            }

            // When the directions are almost parallel, their cross product is close to zero and
            // cannot define an axis, so the caller's fallback axis is used to turn the elements a
            // half turn. Otherwise the cross product is perpendicular to both directions.
            XYZ rotationAxis = angle <= AngleTolerance
                ? parallelAxisFallback
                : moverDirection.CrossProduct(anchorDirection);

            Line axisLine = Line.CreateUnbound(pivot, rotationAxis);
            // Rotating by angle − π turns the mover away from the anchor by the missing amount.
            // For example, directions 90° apart give a −90° turn, which leaves them 180° apart;
            // parallel directions give −180°.
            ElementTransformUtils.RotateElements(document, rigidElementIds, axisLine, angle - Pi);
        }

        private void Connect(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            // One BD instance serves both selection filters and every connector lookup for the
            // whole command.
            BD bd = new BD();
            var context = CommonLogContextFactory.Create(uiapp.Application.VersionNumber, uiapp.Application.Username);
            var sessionLoggingService = new ObteRo.Application.Logging.SessionLogApplicationService(
                new ObteRo.Infrastructure.Logging.InMemorySessionLogRepository(),
                new ObteRo.Application.Logging.UsageLogApplicationService(new ObteRo.Infrastructure.Logging.UsageLogGateway()));
            // The session is opened before the first pick, and sessionId ties the later end and
            // error records to it.
            Guid sessionId = sessionLoggingService.BeginCommand(CommandName, context);
            // Gets two entries, first element then second, for each committed connection, and is
            // passed to the log when the command ends.
            List<(string family, string type)> addedTypes = new List<(string family, string type)>();

            // Declared outside the try so the error handler can still report the last elements
            // picked.
            Element elem1 = null;
            Element elem2 = null;
            try
            {
                // Nothing in the loop body breaks out of it; it ends only through an exception,
                // normally the cancellation thrown by PickObject.
                while (true)
                {
                    using (Transaction t = new Transaction(doc, "BD connect"))
                    {

                        // The transaction is open before the picks, so the rotation, the move and
                        // the connection of one pair undo together. A rejected pick rolls back and
                        // restarts the round.
                        t.Start();

                        // どれを繋げますか？
                        Reference pickedRef1 = uidoc.Selection.PickObject(
                            ObjectType.Element,
                            new ConnectSelectionFilter(bd),
                            "どれを繋げますか？（未接続のコネクタを持つ部材のみ選択できます）");
                        elem1 = uidoc.Document.GetElement(pickedRef1);
                        // The click point decides which of the element's free connectors is used.
                        XYZ ptsel1 = pickedRef1.GlobalPoint;
                        ConnectorManager conmgr1 = bd.BD_get_connectormanager(elem1);
                        if (conmgr1 == null)
                        {
                            TaskDialog.Show("バスダクト接続", "選択した部材はコネクタを持つ部材ではありません。別の部材を選択してください。");
                            t.RollBack();
                            continue;
                        }
                        // Only unused connectors are considered, and the one nearest the click
                        // point is chosen.
                        Connector pt = bd.BD_get_nearestconnector(conmgr1.UnusedConnectors, ptsel1);
                        if (pt == null)
                        {
                            TaskDialog.Show("バスダクト接続", "選択した部材に未接続のコネクタがありません。既に全て接続済みの可能性があります。");
                            t.RollBack();
                            continue;
                        }
                        // Null when the first element is not a FamilyInstance; the second
                        // selection filter receives it as the type name to match.
                        string fname = (elem1 as FamilyInstance)?.Symbol.Name;

                        // 1つ目の部材に接続済みの要素。2つ目の選択フィルタに渡す。
                        ICollection<ElementId> anchorNetworkElementIds = ConnectedElementNetworkCollector.CollectConnectedElementIds(bd, elem1);

                        // The second filter gets the first element, its connected network and its
                        // type name, so candidates can be judged against the first pick.
                        Reference pickedRef2 = uidoc.Selection.PickObject(
                            ObjectType.Element,
                            new ConnectSelectionFilter(bd, fname, anchorNetworkElementIds, elem1),
                            "どこに繋げますか？（同じタイプ名かつ未接続のコネクタを持つ部材のみ選択できます）");
                        elem2 = uidoc.Document.GetElement(pickedRef2);
                        XYZ ptsel2 = pickedRef2.GlobalPoint;
                        ConnectorManager conmgr2 = bd.BD_get_connectormanager(elem2);
                        if (conmgr2 == null)
                        {
                            TaskDialog.Show("バスダクト接続", "選択した部材はコネクタを持つ部材ではありません。別の部材を選択してください。");
                            t.RollBack();
                            continue;
                        }
                        Connector ptm = bd.BD_get_nearestconnector(conmgr2.UnusedConnectors, ptsel2);
                        if (ptm == null)
                        {
                            TaskDialog.Show("バスダクト接続", "選択した部材に未接続のコネクタがありません。既に全て接続済みの可能性があります。");
                            t.RollBack();
                            continue;
                        }

                        // ========================================
                        // 移動対象ルート（elem2側の接続済み要素グラフ）を、
                        // pt（アンカー側）とptm（移動側）が
                        // 向かい合って一直線に繋がるように回転・移動する。
                        // ========================================
                        {
                            // The second pick is the side that moves; the first pick and its
                            // network stay where they are.
                            Element startElem = elem2;
                            Connector startCon = ptm;
                            Connector matchCon = pt;

                            // Both rotations pivot on this point, so it stays fixed and is still
                            // correct as the start of the final translation.
                            XYZ startOrigin = startCon.Origin;
                            // A connector's BasisZ is its facing direction, so opposing the two Z
                            // axes makes the connectors face each other.
                            XYZ moverDirection = startCon.CoordinateSystem.BasisZ;
                            XYZ anchorDirection = matchCon.CoordinateSystem.BasisZ;

                            XYZ matchOrigin = matchCon.Origin;
                            // Read only once, because the anchor side is never transformed.
                            XYZ matchXAxis = matchCon.CoordinateSystem.BasisX;

                            // The whole network connected to the second element moves as one
                            // block, so its existing joints keep their geometry.
                            ICollection<ElementId> rigidElementIds = ConnectedElementNetworkCollector.CollectConnectedElementIds(bd, startElem);

                            // The first rotation makes the Z axes oppose. The mover's BasisY is
                            // the fallback axis, used when both connectors face the same way.
                            RotateToOppose(
                                doc,
                                rigidElementIds,
                                startOrigin,
                                moverDirection,
                                anchorDirection,
                                startCon.CoordinateSystem.BasisY);

                            // Regeneration makes startCon's coordinate system reflect the first
                            // rotation before its BasisX is read again.
                            doc.Regenerate();
                            // 回転でBasisXが動く可能性を加味し、XY向きを合わせる回転は
                            // 回転後のBasisXで実施する。
                            moverDirection = startCon.CoordinateSystem.BasisX;
                            // Both X axes now lie at right angles to the shared Z line, so their
                            // cross product lies along Z. This rotation therefore lines up X
                            // without disturbing the Z opposition; BasisZ is the fallback axis.
                            RotateToOppose(
                                doc,
                                rigidElementIds,
                                startOrigin,
                                moverDirection,
                                matchXAxis,
                                startCon.CoordinateSystem.BasisZ);

                            // For example, a pivot at (10,0,0) and an anchor connector at (12,3,0)
                            // move the block by (2,3,0), which lands the connector origins on each
                            // other.
                            XYZ translation = matchOrigin - startOrigin;
                            ElementTransformUtils.MoveElements(doc, rigidElementIds, translation);
                        }

                        // ========================================
                        // コネクタ同士を手動で接続
                        // ========================================
                        ptm.ConnectTo(pt);
                        // Rolling back here also discards the rotation and move of this round, so
                        // a failed join leaves the model as it was.
                        if (ptm.IsConnected == false)
                        {
                            TaskDialog.Show("バスダクト接続", "コネクト失敗!!!");
                            t.RollBack();
                            continue;
                        }

                        RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, elem1.Id, out string family1, out string type1);
                        RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, elem2.Id, out string family2, out string type2);
                        addedTypes.Add((family1, type1));
                        addedTypes.Add((family2, type2));

                        // Each successful pair becomes its own undo step before the next round
                        // opens a new transaction.
                        t.Commit();
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancelling is the normal way out. The transaction of the unfinished round is
                // left without a commit, and the session ends with the pairs collected so far.
                CommandSessionLogHelper.EndCommandWithComponents(sessionLoggingService, sessionId, CommandName, context, addedTypes);
            }
            catch (Exception ex)
            {
                // Any other failure is shown to the user. The log then gets, in order, the pending
                // begin record, the session end and an error report with the pick details.
                TaskDialog.Show("接続エラー", "予期しないエラーが発生しました: " + ex.Message);
                sessionLoggingService.RecordPendingBeginOnError(sessionId, context);
                CommandSessionLogHelper.EndCommandWithComponents(sessionLoggingService, sessionId, CommandName, context, addedTypes);
                CommandSessionLogHelper.SendErrorLog(sessionLoggingService, context, sessionId, "接続実行中", ex, BuildDiagnosticInfo(doc, elem1, elem2));
            }
        }

        /// <summary>
        /// Each element is described as family/type plus its ElementId value, for example
        /// "F/T(ElementId:123)". It reads "未選択" when the element is null or its names cannot be
        /// resolved.
        /// </summary>
        private static string BuildDiagnosticInfo(Document document, Element elem1, Element elem2)
        {
            string firstSelection = "未選択";
            if (elem1 != null && RevitElementNameResolver.TryResolveFamilyAndTypeName(document, elem1.Id, out var family1, out var type1))
            {
                firstSelection = $"{family1}/{type1}(ElementId:{elem1.Id.Value})";
            }

            string secondSelection = "未選択";
            if (elem2 != null && RevitElementNameResolver.TryResolveFamilyAndTypeName(document, elem2.Id, out var family2, out var type2))
            {
                secondSelection = $"{family2}/{type2}(ElementId:{elem2.Id.Value})";
            }

            return $"選択2部材[1つ目(起点)={firstSelection}, 2つ目(移動)={secondSelection}]";
        }
    }
}
