/*
 * Lets the user repeatedly pick elements accepted by DisconnectSelectionFilter and breaks every
 * connection on each one. Each pick runs in its own transaction, and an element without a
 * connector manager is rejected and rolled back. Successful disconnects are recorded by family and
 * type name for the session log. Escape ends the loop, closes the session log and returns
 * Succeeded. Any other exception shows a dialog, sends an error log with the picked element's
 * details and returns Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Application.Logging;
using ObteRo.Domain.Logging;
using ObteRo.SelectFilter;
using ObteRo.Utils;
using ObteRo.Domain.Auth;
using ObteRo.Infrastructure.Family;
using ObteRo.Infrastructure.Logging;

namespace ObteRo.Commands;

[Transaction(TransactionMode.Manual)]
[CommandAuthorization(UserRank.ルート)]
public class RouteDisconnectCommand : AuthorizedExternalCommandBase
{
    /// <summary>
    /// Serves as the session log command name and the confirmation dialog title; the transaction
    /// uses its own name.
    /// </summary>
    private const string CommandName = "接続解除";

    protected override Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiapp = commandData.Application;
        UIDocument uidoc = uiapp.ActiveUIDocument;
        Document doc = uidoc.Document;
        BD bd = new();

        // ログコンテキストの取得
        CommonLogContextValueObject context = CommonLogContextFactory.Create(uiapp.Application.VersionNumber, uiapp.Application.Username);
        SessionLogApplicationService sessionLogService = new(new InMemorySessionLogRepository(), new UsageLogApplicationService(new UsageLogGateway()));
        Guid sessionID = sessionLogService.BeginCommand(CommandName, context);

        // セッション中に接続解除した部材を記録するリスト
        List<(string familyName, string typeName)> disconnectedComponents = [];
        // Declared outside the loop so the error handler can name the most recently picked
        // element.
        Element? elem = null;

        try
        {
            while (true)
            {
                using (Transaction t = new(doc, "BD Unconnect"))
                {
                    // The transaction starts before the pick, so Escape during PickObject leaves
                    // it uncommitted and the using block rolls it back.
                    t.Start();

                    // ユーザーに部材を選択させる（ループで何度でも選択可能）
                    Reference pickedRef = uidoc.Selection.PickObject(
                        ObjectType.Element,
                        new DisconnectSelectionFilter(bd),
                        "接続を解除したい部材を選択してください（バスダクト部材かつ接続済みのコネクタを持つ部材のみ選択できます）");

                    elem = doc.GetElement(pickedRef);

                    // コネクタマネージャを試行的に取得
                    ConnectorManager? connectorManager = bd.BD_get_connectormanager(elem);
                    if (connectorManager is null)
                    {
                        _ = TaskDialog.Show("バスダクト接続解除", "選択した部材はコネクタを持つ部材ではありません。別の部材を選択してください。");
                        t.RollBack();
                        continue;
                    }

                    // 全てのコネクタの接続を解除
                    bool isDisconnected = DisconnectAllConnectors(connectorManager);

                    // 接続解除成功時：ファミリ名とタイプ名を記録
                    if (isDisconnected)
                    {
                        _ = RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, elem.Id, out string familyName, out string typeName);
                        disconnectedComponents.Add((familyName, typeName));
                    }

                    _ = t.Commit();

                    if (isDisconnected)
                    {
                        // The dialog appears after Commit, so it reports a change already saved in
                        // the document.
                        _ = TaskDialog.Show(CommandName, "接続を解除しました。");
                    }

                    // 複数選択可能なため、次の部材の選択を促す
                    continue;
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // 複数選択可能なコマンドで Escape キーによるキャンセル時もセッション終端ログを送信してから終了する
            CommandSessionLogHelper.EndCommandWithComponents(sessionLogService, sessionID, CommandName, context, disconnectedComponents);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            _ = TaskDialog.Show("接続解除エラー", $"予期しないエラーが発生しました: {ex.Message}");

            // エラー情報の詳細を取得
            string errorDetails = BuildDiagnosticInfo(doc, elem);

            CommandSessionLogHelper.SendErrorLog(sessionLogService, context, sessionID, $"{CommandName}実行中", ex, errorDetails);

            return Result.Failed;
        }
    }

    /// <summary>
    /// 診断情報を構築
    /// </summary>
    private static string BuildDiagnosticInfo(Document document, Element? selectedElement)
    {
        string selectedComponent = "未選択";
        if (selectedElement != null && RevitElementNameResolver.TryResolveFamilyAndTypeName(document, selectedElement.Id, out string family, out string type))
        {
            selectedComponent = $"{family}/{type}(ElementId:{selectedElement.Id.Value})";
        }

        return $"選択部材={selectedComponent}";
    }

    /// <summary>
    /// Breaks every link on every connector and reports whether at least one was broken. An element
    /// whose connectors are all free returns false.
    /// </summary>
    private bool DisconnectAllConnectors(ConnectorManager connectorManager)
    {
        bool disconnected = false;

        foreach (Connector connector in connectorManager.Connectors)
        {
            // AllRefs をコピーしてから反復（反復中に DisconnectFrom を呼ぶと InvalidOperationException のため）
            foreach (Connector other in connector.AllRefs.Cast<Connector>().ToList())
            {
                // Each call removes one link, so a connector joined to two others is disconnected
                // twice.
                connector.DisconnectFrom(other);
                disconnected = true;
            }
        }

        return disconnected;
    }
}
