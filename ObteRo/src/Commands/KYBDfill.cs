/*
 * Fills a route between two picked elements by taking, for each one, the connector nearest its
 * pick point and passing both connectors to BDrootfill. Picking repeats until both elements have
 * connectors in the set that GetCons returns with all: false and the two elements are different.
 * Pressing Esc during a pick ends the command as Succeeded. Any other exception is shown in a
 * dialog and returns Cancelled.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Windows;

namespace ObteRo.Commands
{
    [TransactionAttribute(TransactionMode.Manual)]
    public class KYBDfill : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            BD BDcommand = new BD();

            try
            {
                Reference referenceA;
                Element element1;
                ConnectorSet connectorSetA;
                Connector connectorA;
                Reference referenceB;
                Element element2;
                ConnectorSet connectorSetB;

                // Any rejection restarts from the first pick, so a bad second pick, or picking the
                // same element twice, means picking both again.
                while (true)
                {
                    // ----------------------
                    // 1回目：ルートを選択
                    // ----------------------
                    referenceA = uidoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element, "1点目のルート端部を選んでください");
                    element1 = uidoc.Document.GetElement(referenceA);

                    connectorSetA = BDcommand.GetCons(element1, all: false);
                    if (connectorSetA.Size == 0)
                    {
                        TaskDialog.Show("Catch!!!", "フリーのコネクタがないエレメントです！");
                        continue; // 1点目から再度ピック
                    }

                    // The pick point (GlobalPoint) decides which connector is used when the
                    // element has several, e.g. the route end the user clicked near.
                    connectorA = BDcommand.BD_get_nearestconnector(connectorSetA, referenceA.GlobalPoint);

                    // ----------------------
                    // 2回目：接続先ルートを選択
                    // ----------------------
                    referenceB = uidoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element, "2点目のルート端部を選んでください");
                    element2 = uidoc.Document.GetElement(referenceB);

                    connectorSetB = BDcommand.GetCons(element2, all: false);
                    if (connectorSetB.Size == 0)
                    {
                        TaskDialog.Show("Catch!!!", "フリーのコネクタがないエレメントです！");
                        continue;
                    }

                    // The same-element check comes after both connector checks, so it only rejects
                    // picks that were otherwise acceptable.
                    if (element1.Id == element2.Id)
                    {
                        TaskDialog.Show("Catch!!!", "同じ部材です！");
                        continue;
                    }

                    break; // 正常な選択なら抜ける
                }

                Connector connectorB = BDcommand.BD_get_nearestconnector(connectorSetB, referenceB.GlobalPoint);

                // ----------------------
                // ルート補完実行
                // ----------------------
                BDcommand.BDrootfill(commandData.Application, connectorA, connectorB);

                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // ピック操作キャンセル時の処理
                using (Transaction tran = new Transaction(uiapp.ActiveUIDocument.Document, "rooting"))
                {
                    // A pick cancelled with Esc is treated as a normal end rather than an error.
                    return Autodesk.Revit.UI.Result.Succeeded;
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Catch!!!", ex.Message);
                return Autodesk.Revit.UI.Result.Cancelled;
            }
        }
    }
}
