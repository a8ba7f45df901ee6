/*
 * Logs the user out from a Revit command after checking that a session exists and getting
 * confirmation. It then switches the ribbon to the logged-out state, records a logout info log and
 * tells the user. A sign-out failure shows the exception and returns Cancelled, leaving the ribbon
 * as it was.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Application.Auth;
using ObteRo.Application.Logging;
using ObteRo.Infrastructure.Auth;
using ObteRo.Infrastructure.Logging;
using ObteRo.Utils;

namespace ObteRo.Commands;

[Transaction(TransactionMode.Manual)]
public class UserLogoutCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var authRepo = new InMemoryAuthenticationSessionRepository();
        // A fresh repository instance is queried; a null current session is treated as not logged
        // in, so nothing is signed out.
        if (authRepo.GetCurrent() == null)
        {
            TaskDialog.Show("ログアウト", "ログインされていません。");
            return Result.Cancelled;
        }

        var result = TaskDialog.Show("確認", "ログアウトしてよろしいでしょうか？", TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel);
        // Cancel and closing the dialog both count as not Ok.
        if (result != TaskDialogResult.Ok) return Result.Cancelled;

        if (!SignOut(ref message)) return Result.Cancelled;

        RibbonAuthStateController.ApplyLoggedOutState();

        var revitVersion = commandData.Application.Application.VersionNumber;
        var username = commandData.Application.Application.Username;
        var logContext = CommonLogContextFactory.Create(revitVersion, username);

        // The context comes from the factory alone, unlike the login log, which adds a session id
        // and user id.
        var sessionLogService = new SessionLogApplicationService(
            new InMemorySessionLogRepository(),
            new UsageLogApplicationService(new UsageLogGateway())
        );
        sessionLogService.RecordInfo(logContext, "ログアウト");

        TaskDialog.Show("ログアウト", "ログアウトしました。");

        return Result.Succeeded;
    }

    private static bool SignOut(ref string message)
    {
        try
        {
            var authenticationService = new UserAuthenticationApplicationService(
                new MsalUserAuthenticationGateway(),
                new InMemoryAuthenticationSessionRepository()
            );

            // Runs the async sign-out on a thread-pool task and blocks; GetResult rethrows the
            // original exception into the catch below.
            Task.Run(authenticationService.SignOutAsync)
                .GetAwaiter()
                .GetResult();

            return true;
        }
        catch (Exception error)
        {
            message = error.Message;
            MessageBox.Show(error.ToString(), "エラー");
            return false;
        }
    }
}
