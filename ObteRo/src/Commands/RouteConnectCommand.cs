/*
 * Runs ConnectHandler against the current Revit application for users who pass the ルート rank check.
 * If it throws, the full exception text is shown and the result is Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Services.EditRoute;
using ObteRo.Domain.Auth;

namespace ObteRo.Commands;
    
[Transaction(TransactionMode.Manual)]
[CommandAuthorization(UserRank.ルート)]
public class RouteConnectCommand : AuthorizedExternalCommandBase
{
    protected override Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // 作成したロジッククラスを実行
            ConnectHandler editHandler = new ConnectHandler();
            editHandler.Execute(commandData.Application);

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("エラー", ex.ToString());
            return Result.Failed;
        }
    }
}
