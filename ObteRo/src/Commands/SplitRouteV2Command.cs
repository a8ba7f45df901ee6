/*
 * Ribbon command for the V2 route split that opens the shared route pane on the split view.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Domain.Auth;

namespace ObteRo.Commands;

/// <summary>
/// ルート割付（V2）。ペインを表示し、直線部分の割付を開始する。
/// </summary>
[Transaction(TransactionMode.Manual)]
[CommandAuthorization(UserRank.PremiumUser | UserRank.Leader)]
public class SplitRouteV2Command : AuthorizedExternalCommandBase
{
    /// <summary>
    /// Passes RoutePaneCommand.Show a callback that calls ShowForSplitRouteV2, which configures the
    /// split view in V2 mode and starts its workflow.
    /// </summary>
    protected override Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements)
        => RoutePaneCommand.Show(routePaneManager => routePaneManager.ShowForSplitRouteV2());
}
