/*
 * Opens the route pane in its PB-connect mode for users who pass the ルート rank check in the base
 * class. It looks up the RoutePaneManager in the WPF application resources, requires an active
 * Revit document, and then calls ShowForPBConnect. Each failure shows an error dialog and returns
 * Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.DockablePanes;
using ObteRo.Domain.Auth;
using ObteRo.Utils;

namespace ObteRo.Commands
{
    [Transaction(TransactionMode.Manual)]
    [CommandAuthorization(UserRank.ルート)]
    public class PBConnectCommand : AuthorizedExternalCommandBase
    {
        protected override Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                System.Windows.ResourceDictionary? appResources = System.Windows.Application.Current.Resources;
                // A missing key or an object of another type both leave routePaneManager null,
                // which is reported as not initialised.
                object? managerResource = appResources["RoutePaneManager"];
                RoutePaneManager? routePaneManager = managerResource as RoutePaneManager;

                if (routePaneManager == null)
                {
                    TaskDialog.Show("Error", "RoutePaneManager が初期化されていません。");
                    return Result.Failed;
                }

                UIDocument uidoc = RevitApi.Uiapp.ActiveUIDocument;
                if (uidoc == null)
                {
                    TaskDialog.Show("Error", "アクティブなドキュメントがありません。");
                    return Result.Failed;
                }

                // PB接続を開く
                try
                {
                    routePaneManager.ShowForPBConnect();
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("Error", ex.ToString());
                    return Result.Failed;
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The outer handler catches failures in the resource lookup and the document
                // check.
                TaskDialog.Show("Error", ex.ToString());
                return Result.Failed;
            }
        }
    }
}
