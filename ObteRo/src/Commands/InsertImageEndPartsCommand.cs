/*
 * Shows the route dockable pane in its insert-image end-parts mode after checking that the pane
 * manager is registered as an application resource and that a document is active. Every failure is
 * reported in a dialog and returns Failed. The inner catch covers errors raised while showing the
 * pane, and the outer catch covers anything before that, such as the resource lookup. The command
 * makes no model changes itself.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Utils;
using ObteRo.DockablePanes;
using ObteRo.Domain.Auth;

namespace ObteRo.Commands
{
    [Transaction(TransactionMode.Manual)]
    [CommandAuthorization(UserRank.PremiumUser | UserRank.Leader)]
    public class InsertImageEndPartsCommand : AuthorizedExternalCommandBase
    {
        protected override Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var routePaneManager = System.Windows.Application.Current.Resources["RoutePaneManager"] as RoutePaneManager;
                if (routePaneManager == null)
                {
                    TaskDialog.Show("Error", "RoutePaneManager が初期化されていません。");
                    return Result.Failed;
                }

                var uiDoc = RevitApi.Uiapp.ActiveUIDocument;
                if (uiDoc == null)
                {
                    TaskDialog.Show("Error", "アクティブなドキュメントがありません。");
                    return Result.Failed;
                }

                try
                {
                    routePaneManager.ShowForInsertImageEndParts();
                }
                catch (Exception ex)
                {
                    // ex.ToString() puts the exception type and stack trace in the dialog, not
                    // just the message.
                    TaskDialog.Show("Error", ex.ToString());
                    return Result.Failed;
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Error", ex.ToString());
                return Result.Failed;
            }
        }
    }
}
