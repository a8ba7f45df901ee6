/*
 * Revit command with manual transactions. After the base class checks the user's rank against
 * PremiumUser | Leader, it opens the route pane for laying out a route along an electrical circuit
 * path.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Domain.Auth;

namespace ObteRo.Commands;

/// <summary>
/// ルート作成（パス参照）。ペインを表示し、電気回路パスに沿ったルート作成を開始する。
/// </summary>
[Transaction(TransactionMode.Manual)]
[CommandAuthorization(UserRank.PremiumUser | UserRank.Leader)]
public class BusductRouteLayoutV2Command : AuthorizedExternalCommandBase
{
    /// <summary>
    /// Returns RoutePaneCommand.Show's result; the lambda only selects the circuit layout mode.
    /// </summary>
    protected override Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements)
        => RoutePaneCommand.Show(routePaneManager => routePaneManager.ShowForCircuitLayoutV2());
}
