using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Domain.Auth;

namespace ObteRo.Commands;

/// <summary>
/// BD回転（90°回転 XYZ軸）。ペインで選んだワールド軸まわりに、選択部材と接続部材を回転する。
/// </summary>
[Transaction(TransactionMode.Manual)]
[CommandAuthorization(UserRank.ルート)]
public class KYBDrotateCommand : AuthorizedExternalCommandBase
{
    protected override Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements)
        => RoutePaneCommand.Show(routePaneManager => routePaneManager.ShowForRotate());
}
