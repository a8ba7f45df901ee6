/*
 * Revit command with manual transactions. After the base class checks the user's rank against
 * PremiumUser | Leader, it opens the route pane for moving a run of PJ/HD sections that starts at
 * an HD.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Domain.Auth;

namespace ObteRo.Commands;

/// <summary>
/// ルート移動（ドラッグストレッチV2）。ペインを表示し、HD を起点とした PJ/HD 連続区間の移動を開始する。
/// </summary>
[Transaction(TransactionMode.Manual)]
[CommandAuthorization(UserRank.PremiumUser | UserRank.Leader)]
public class BusDuctRouteStretchV2ObjectHdChainCommand : AuthorizedExternalCommandBase
{
    /// <summary>
    /// Returns RoutePaneCommand.Show's result; the lambda only selects the HD chain stretch mode.
    /// </summary>
    protected override Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements)
        => RoutePaneCommand.Show(routePaneManager => routePaneManager.ShowForStretchRouteV2ObjectHdChain());
}
