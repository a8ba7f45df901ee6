/*
 * Runs the shared pick-and-rotate loop behind the rotate commands. Each pass opens a transaction
 * and lets the user pick an element passing RotationTargetSelectionFilter. It asks the caller's
 * ResolveAxis for an axis and an optional element set, rotates by the caller's angle, commits, and
 * records the family and type names. The loop ends only through an exception. Escape closes the
 * session log and succeeds; anything else shows a dialog, logs the error and fails.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ObteRo.Application.Logging;
using ObteRo.Domain.Logging;
using ObteRo.Infrastructure.Family;
using ObteRo.Infrastructure.Logging;
using ObteRo.SelectFilter;
using ObteRo.Utils;

namespace ObteRo.Commands;

internal static class RotateCommandExecutor
{
    /// <summary>
    /// An implementation rejects a pick by returning a null Axis with a message, and it may return
    /// the exact element IDs to rotate.
    /// </summary>
    public delegate RotationAxisResolution ResolveAxis(BD bd, Element elem, XYZ pickedPoint);

    public static Result Execute(
        UIApplication uiapp,
        string commandName,
        Func<double> resolveAngleRadians,
        ResolveAxis resolveAxis,
        BuiltInCategory? restrictToCategory = null)
    {
        UIDocument uidoc = uiapp.ActiveUIDocument;
        Document doc = uidoc.Document;
        BD bd = new BD();

        // ログコンテキストの取得
        CommonLogContextValueObject context = CommonLogContextFactory.Create(uiapp.Application.VersionNumber, uiapp.Application.Username);
        SessionLogApplicationService sessionLogService = new(new InMemorySessionLogRepository(), new UsageLogApplicationService(new UsageLogGateway()));
        // The session is begun before the loop so that both exit paths can close it under the same
        // sessionID.
        Guid sessionID = sessionLogService.BeginCommand(commandName, context);

        // セッション中に回転した部材を記録するリスト
        List<(string familyName, string typeName)> rotatedComponents = [];
        // Declared outside the loop so the error handler can describe the most recent pick. If a
        // later pick fails, it still holds the earlier element.
        Element? elem = null;

        try
        {
            while (true)
            {
                using Transaction t = new(doc, commandName);
                // The transaction starts before PickObject, so Escape leaves it uncommitted and
                // the using disposal rolls it back.
                t.Start();

                Reference pickedRef = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    new RotationTargetSelectionFilter(bd, restrictToCategory),
                    "どれを回転しますか？（バスダクト部材のみ選択できます）");

                elem = doc.GetElement(pickedRef);
                XYZ pickedPoint = pickedRef.GlobalPoint;
                RotationAxisResolution resolution = resolveAxis(bd, elem, pickedPoint);
                Line? axis = resolution.Axis;

                if (axis is null)
                {
                    _ = TaskDialog.Show("バスダクト回転", resolution.ErrorMessage ?? "回転の軸を決定できませんでした。別の部材を選択してください。");
                    t.RollBack();
                    // Rolling back and continuing lets the user pick again without leaving the
                    // command.
                    continue;
                }

                ICollection<ElementId> elementsToRotate = resolution.ElementIds ?? ConnectedElementNetworkCollector.CollectConnectedElementIds(bd, elem);
                // The angle delegate is called on every pass rather than once up front.
                ElementTransformUtils.RotateElements(doc, elementsToRotate, axis, resolveAngleRadians());

                // ファミリ名とタイプ名を記録
                _ = RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, elem.Id, out string familyName, out string typeName);
                // The names are added even when resolution fails, using whatever the out values
                // hold.
                rotatedComponents.Add((familyName, typeName));

                _ = t.Commit();
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // 複数選択可能なコマンドで Escape キーによるキャンセル時もセッション終端ログを送信してから終了する
            RotateCommandLogging.EndCommandWithRotatedComponents(sessionLogService, sessionID, commandName, context, rotatedComponents);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            _ = TaskDialog.Show("回転エラー", $"予期しないエラーが発生しました: {ex.Message}");

            // エラー情報の詳細を取得
            string errorDetails = "未選択";
            if (elem is not null && RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, elem.Id, out string errorFamily, out string errorType))
            {
                errorDetails = $"{errorFamily}/{errorType}(ElementId:{elem.Id.Value})";
            }

            // Begin 未送信の場合のみ pending でつつみ、送信成功時はクリアする
            sessionLogService.RecordPendingBeginOnError(sessionID, context);
            RotateCommandLogging.EndCommandWithRotatedComponents(sessionLogService, sessionID, commandName, context, rotatedComponents);
            RotateCommandLogging.SendErrorLog(sessionLogService, context, sessionID, $"{commandName}実行中", ex, $"選択部材={errorDetails}");

            return Result.Failed;
        }
    }
}
