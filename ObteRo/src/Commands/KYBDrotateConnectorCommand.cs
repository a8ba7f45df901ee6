using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Domain.Auth;

namespace ObteRo.Commands;

/// <summary>
/// BD回転（コネクタ）。選択部材のコネクタ Z 軸まわりに、ペインで選んだ角度で回転する。
/// </summary>
[Transaction(TransactionMode.Manual)]
[CommandAuthorization(UserRank.ルート)]
public class KYBDrotateConnectorCommand : AuthorizedExternalCommandBase
{
    protected override Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements)
        => RoutePaneCommand.Show(routePaneManager => routePaneManager.ShowForConnectorRotate());
}
