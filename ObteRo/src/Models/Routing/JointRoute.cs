/*
 * Repeatedly lets the user pick a plug-in joiner that sits between two bus ducts, and replaces the
 * joiner and both ducts with one new bus duct spanning the ducts' outer connections. Each pick
 * gets new factory instances. A first transaction loads family symbols looked up with the picked
 * element's name. A second transaction collects the connectors, sets the outer fittings on the
 * ConnectorFactory, creates the duct, deletes the three old elements and reconnects everything. An
 * invalid pick shows a dialog and restarts the loop; cancelling the pick ends with Succeeded, and
 * any other exception ends with Failed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Models.StructuralComponent;
using ObteRo.Utils;
using System;
using System.Linq;

namespace ObteRo.Models.Routing;

internal class JointRoute
{
    /// <summary>
    /// プラグインコネクタとそこに接続されたバスダクト2つを指定して、結合を作成する
    /// </summary>
    public Result Execute()
    {
        var uidoc = RevitApi.Uidoc;
        var doc = RevitApi.Doc;

        // The loop exits only through the two return statements, on a cancelled pick or an
        // exception; every validation failure uses continue to ask for another pick.
        while (true)
        {
            try
            {
                // The factories are rebuilt for each pick, so each joint starts with new instances
                // rather than ones holding an earlier joint's ducts and connectors; wfactory wraps
                // the same bfactory and cfactory instances it later connects.
                var bfactory = new BusDuctFactory();
                var cfactory = new ConnectorFactory();
                var wfactory = new BusDuctConnectorFactory(bfactory, cfactory);

                Reference? reference;
                try
                {
                    reference = uidoc.Selection.PickObject(ObjectType.Element);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Pressing Esc during the pick is the normal way to finish, so it counts as
                    // success.
                    return Result.Succeeded;
                }

                Element componentElement = doc.GetElement(reference);
                // Only elements whose 形状 parameter displays as PJ are accepted; a missing
                // parameter yields null, which also fails the check.
                if (componentElement.LookupParameter("形状")?.AsValueString() != "PJ")
                {
                    TaskDialog.Show("注意", "プラグインジョイナを選択してください。");
                    continue;
                }

                // プラグインジョイナのフレームタイプ取得のため、ファミリシンボルを手動で設定する
                using (var t = new Transaction(RevitApi.Doc, "SetFamilySymbols"))
                {
                    t.Start();

                    var name = componentElement.Name;
                    // Both factories receive the symbols found with the picked joiner's name, in
                    // their own committed transaction before the joining transaction starts.
                    bfactory.SetFamilySymbols(RevitUtilities.GetBusDuctFamilySymbols("E-BD", name));
                    cfactory.SetFamilySymbols(RevitUtilities.GetBusDuctFamilySymbols("E-BD", name));

                    t.Commit();
                }

                // 現在の要素群を再利用して、結合を作成する
                using (var t = new Transaction(doc, "JointRoute"))
                {
                    t.Start();

                    // 選択した要素がプラグインジョイナではない場合は、失敗として終了する
                    if (componentElement is not FamilyInstance pjInstance)
                    {
                        TaskDialog.Show("注意", "指定したプラグインジョイナのファミリが不正です。");
                        // Leaving the using block through continue skips Commit, so disposing the
                        // started transaction discards its changes; the same holds for each
                        // continue below.
                        continue;
                    }

                    // プラグインジョイナのコネクタから、バスダクトのコネクタとの接続を取得する
                    var connectors = pjInstance.MEPModel.ConnectorManager.Connectors;
                    // Connectors described as PB are ignored, and the remaining primary and
                    // secondary ends are the two sides the ducts attach to. First throws if no
                    // such connector exists; that lands in the outer catch and returns Failed.
                    var pjPrimaryConnector = connectors
                        .Cast<Connector>()
                        .First(c => c.Description != "PB" &&
                            c.GetMEPConnectorInfo().IsPrimary);

                    var pjSecondaryConnector = connectors
                        .Cast<Connector>()
                        .First(c => c.Description != "PB" &&
                            !c.GetMEPConnectorInfo().IsPrimary);

                    // The owner check skips references owned by the joiner itself, leaving the
                    // connector of the element attached at that end.
                    var connectoedBusductConnectorFromPjPrimary = pjPrimaryConnector?
                        .AllRefs
                        .Cast<Connector>()
                        .FirstOrDefault(refConn => refConn.Owner.Id != pjPrimaryConnector.Owner.Id);

                    var connectoedBusductConnectorFromPjSecondary = pjSecondaryConnector?
                        .AllRefs
                        .Cast<Connector>()
                        .FirstOrDefault(refConn => refConn.Owner.Id != pjSecondaryConnector.Owner.Id);

                    // プラグインジョイナに2つのバスダクトが接続されていない場合は、失敗として終了する
                    if (connectoedBusductConnectorFromPjPrimary is null ||
                        connectoedBusductConnectorFromPjSecondary is null)
                    {
                        TaskDialog.Show("注意", "プラグインジョイナと接続されているコネクタ要素が見つかりませんでした。");
                        continue;
                    }

                    if (connectoedBusductConnectorFromPjPrimary.Owner is not FamilyInstance prePrimaryInstance ||
                        connectoedBusductConnectorFromPjSecondary.Owner is not FamilyInstance preSecondaryInstance)
                    {
                        TaskDialog.Show("注意", "プラグインジョイナと接続されているバスダクトのファミリインスタンスが不正です。");
                        continue;
                    }

                    // For each old duct, the far end is the first connector whose Id differs from
                    // the one touching the joiner; on a duct with two connectors, that is its
                    // opposite end.
                    var preConnectors = prePrimaryInstance.MEPModel.ConnectorManager.Connectors;
                    var preSecondaryConnectors = preSecondaryInstance.MEPModel.ConnectorManager.Connectors;

                    // バスダクトの結合の始点・終点となるコネクタ要素を取得（プラグインジョイナと接続されていない方をそれぞれ取得する）
                    Connector? startBusductConnector = preConnectors
                        .Cast<Connector>()
                        .FirstOrDefault(c => c.Id != connectoedBusductConnectorFromPjPrimary.Id);

                    Connector? endBusductConnector = preSecondaryConnectors
                        .Cast<Connector>()
                        .FirstOrDefault(c => c.Id != connectoedBusductConnectorFromPjSecondary.Id);

                    // 始点もしくは終点の結合対象が取得できなかったら終了する
                    if (startBusductConnector is null || endBusductConnector is null)
                    {
                        TaskDialog.Show("注意", "結合の始点・終点となるコネクタ要素が見つかりませんでした。");
                        continue;
                    }

                    // 取得したバスダクトと接続された接続部材のコネクタを取得する
                    var firstConnervted = startBusductConnector?
                        .AllRefs
                        .Cast<Connector>()
                        .FirstOrDefault(refConn => refConn.Owner.Id != startBusductConnector.Owner.Id);

                    var finalConnervted = endBusductConnector?
                        .AllRefs
                        .Cast<Connector>()
                        .FirstOrDefault(refConn => refConn.Owner.Id != endBusductConnector.Owner.Id);

                    // 取得したバスダクトと接続された接続部材のコネクタが取得できなかったら終了する
                    if (firstConnervted is null || finalConnervted is null)
                    {
                        TaskDialog.Show("注意", "バスダクトと接続されている接続部材のコネクタ要素が見つかりませんでした。");
                        continue;
                    }

                    // ---接続コネクタの取得が完了したら結合を作成---
                    cfactory.SetFirstSelectedConnector(firstConnervted);
                    // These are the fittings beyond the old ducts' far ends: the first marks the
                    // start and the final marks the end of the joined run.
                    cfactory.SetFinalSelectedConnector(finalConnervted);

                    // バスダクトの作成
                    bfactory.Create(cfactory.Connectors[^1], cfactory.EndConnector!.PrimaryConnector.Origin);

                    // プラグインジョイナの削除
                    RevitApi.Doc.Delete(componentElement.Id);

                    // バスダクトの削除
                    RevitApi.Doc.Delete(prePrimaryInstance.Id);
                    // The joiner and both replaced ducts are removed only after the new duct has
                    // been created, all in this transaction, so an exception before Commit
                    // discards the whole joint.
                    RevitApi.Doc.Delete(preSecondaryInstance.Id);

                    // 始点・終点コネクタをセットしてから結合の作成
                    cfactory.Connectors.Add(cfactory.EndConnector!);
                    // EndConnector is appended just before ConnectComponent, so the list passed in
                    // ends with it, while bfactory.Create above read Connectors[^1] without it.
                    wfactory.ConnectComponent(bfactory.BusDucts, cfactory.Connectors);

                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception, including a failed First above, shows its message and
                // ends the command as Failed.
                TaskDialog.Show("エラー", ex.Message);
                return Result.Failed;
            }
        }
    }
}
