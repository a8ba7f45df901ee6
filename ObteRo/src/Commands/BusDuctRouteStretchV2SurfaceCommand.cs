/*
 * Revit command with manual transactions. After the base class checks the user's rank against
 * PremiumUser | Leader, it opens the route pane for moving a route based on a reference surface.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Domain.Auth;

namespace ObteRo.Commands;

/// <summary>
/// ルート移動（参照面）。ペインを表示し、参照面を基準にしたルート移動を開始する。
/// </summary>
[Transaction(TransactionMode.Manual)]
[CommandAuthorization(UserRank.PremiumUser | UserRank.Leader)]
public class BusDuctRouteStretchV2SurfaceCommand : AuthorizedExternalCommandBase
{
    /// <summary>
    /// Returns RoutePaneCommand.Show's result; the lambda only selects the surface stretch mode.
    /// </summary>
    protected override Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements)
        => RoutePaneCommand.Show(routePaneManager => routePaneManager.ShowForStretchRouteV2Surface());
}
