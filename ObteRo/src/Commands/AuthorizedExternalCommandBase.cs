using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Application.Auth;
using ObteRo.Domain.Auth;
using ObteRo.Infrastructure.Auth;
using ObteRo.Utils;

namespace ObteRo.Commands;

/// <summary>
/// Checks the signed-in user's rank against the class's [CommandAuthorization] before the command
/// runs. A class without the attribute has no required rank and is always refused.
/// </summary>
public abstract class AuthorizedExternalCommandBase : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UserRank requiredRank = GetType().GetCustomAttribute<CommandAuthorizationAttribute>()?.RequiredRank ?? default;

        var authorizationService = new CommandAuthorizationApplicationService(new InMemoryAuthenticationSessionRepository());
        if (!authorizationService.TryAuthorize(requiredRank, out string refusal))
        {
            TaskDialog.Show("エラー", refusal);
            return Result.Cancelled;
        }

        // Set before the command body, so every RevitApi reader during and after this run sees
        // the current application.
        RevitApi.Uiapp = commandData.Application;
        return ExecuteAuthorized(commandData, ref message, elements);
    }

    protected abstract Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements);
}
