using System;
using Autodesk.Revit.UI;
using ObteRo.DockablePanes;
using ObteRo.Utils;

namespace ObteRo.Commands;

/// <summary>
/// Shared body of the commands that only open a tool in the route pane.
/// </summary>
internal static class RoutePaneCommand
{
    /// <summary>
    /// Fails with a dialog when the pane manager or the active document is missing, or when
    /// opening the tool throws.
    /// </summary>
    public static Result Show(Action<RoutePaneManager> showTool)
    {
        try
        {
            // A missing or wrongly typed resource gives null here.
            if (System.Windows.Application.Current.Resources["RoutePaneManager"] is not RoutePaneManager routePaneManager)
            {
                TaskDialog.Show("Error", "RoutePaneManager が初期化されていません。");
                return Result.Failed;
            }

            if (RevitApi.Uiapp.ActiveUIDocument == null)
            {
                TaskDialog.Show("Error", "アクティブなドキュメントがありません。");
                return Result.Failed;
            }

            showTool(routePaneManager);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Error", ex.ToString());
            return Result.Failed;
        }
    }
}
