/*
 * Signs a user in from a Revit command. It builds the logging services, then runs the sign-in on a
 * thread-pool task under a three-minute limit. If the server reports a different version it offers
 * an add-in update, then asks the user to accept the terms and privacy pages and records that
 * acceptance. Finally it switches the ribbon to the logged-in state and logs the login under a
 * fresh session id. Declining an agreement signs the user out again, and any failure inside the
 * sequence ends in Result.Cancelled with a message and an error log sent with a short wait.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Application.Auth;
using ObteRo.Application.Logging;
using ObteRo.Domain.Auth;
using ObteRo.Domain.Logging;
using ObteRo.Infrastructure.Auth;
using ObteRo.Infrastructure.Logging;
using ObteRo.Utils;

namespace ObteRo.Commands;

[Transaction(TransactionMode.Manual)]
public class UserAuthenticationCommand : IExternalCommand
{
    // OAuth未入力やブラウザ確認待ちで無期限に残らないよう全体上限を置く。
    private readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Only two outcomes: Succeeded after a full sign-in, or Cancelled with message set inside
    /// SignIn.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!SignIn(commandData, ref message))
        {
            return Result.Cancelled;
        }

        return Result.Succeeded;
    }

    private bool SignIn(ExternalCommandData commandData, ref string message)
    {
        var revitVersion = commandData.Application.Application.VersionNumber;
        var username = commandData.Application.Application.Username;

        // Built before the try so both catch branches can log with it.
        var logContext = CommonLogContextFactory.Create(revitVersion, username);

        var sessionLogRepository = new InMemorySessionLogRepository();
        var usageLogGateway = new UsageLogGateway();
        var usageLogService = new UsageLogApplicationService(usageLogGateway);
        var sessionLogService = new SessionLogApplicationService(sessionLogRepository, usageLogService);

        try
        {
            var authenticationService = new UserAuthenticationApplicationService(
                new MsalUserAuthenticationGateway(),
                new InMemoryAuthenticationSessionRepository()
            );

            AuthenticatedUserEntity authenticatedUser;
            using (var signInCts = new CancellationTokenSource(SignInTimeout))
            {
                // Task.Run runs the async sign-in off the calling thread, so blocking on GetResult
                // does not wait for a continuation that needs this thread; GetResult rethrows the
                // original exception, not an AggregateException, so the typed catch blocks below
                // match.
                authenticatedUser = Task.Run(() => authenticationService.SignInAsync(signInCts.Token), signInCts.Token)
                    .GetAwaiter()
                    .GetResult();
            }

            // The update notice only informs; whichever link the user picks, sign-in continues to
            // the agreement step.
            ShowUpdateNotificationIfNeeded(authenticatedUser);
            if (!ConfirmAgreements(authenticatedUser))
            {
                // Declining signs out the session just established before returning false.
                Task.Run(authenticationService.SignOutAsync).GetAwaiter().GetResult();
                message = "利用規約またはプライバシーポリシーへの同意が確認できなかったため、ログインを中断しました。";
                return false;
            }

            // Recording runs only when at least one agreement page was shown; expiry of its
            // 30-second token also lands in the timeout branch.
            if (RequiresAgreementRecording(authenticatedUser))
            {
                using var agreementCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                Task.Run(() => authenticationService.RecordAgreementAsync(agreementCts.Token), agreementCts.Token)
                    .GetAwaiter()
                    .GetResult();
            }

            RibbonAuthStateController.ApplyLoggedInState(authenticatedUser.Rank);

            var loginLogSessionId = Guid.NewGuid();
            // A new id per login is stored in LoginLogSessionHolder and also carried in the
            // rebuilt log context.
            LoginLogSessionHolder.Set(loginLogSessionId);

            // Copies the four fields of the initial context and adds the login session id and the
            // signed-in user's id.
            var updatedLogContext = new CommonLogContextValueObject(
                logContext.RevitVersion,
                logContext.Username,
                logContext.AddinVersion,
                logContext.AddinName,
                loginLogSessionId,
                authenticatedUser.UserId
            );

            var logMessage =
                "ログイン完了 "
                + $"Revitバージョン={updatedLogContext.RevitVersion} "
                + $"ユーザー名={updatedLogContext.Username} "
                + $"アドインバージョン={updatedLogContext.AddinVersion}";

            sessionLogService.RecordInfo(updatedLogContext, logMessage, loginLogSessionId);

            return true;
        }
        catch (OperationCanceledException error)
        {
            // Timeouts get a fixed message and no message box, unlike the other errors below.
            message = "タイムアウトしました。再度ログイン認証を行ってください。";
            SendErrorLog(sessionLogService, logContext, error);
            return false;
        }
        catch (Exception error)
        {
            // Any other failure, including one from the dialogs or the info log, shows the full
            // exception text in a message box.
            message = error.Message;

            MessageBox.Show(error.ToString(), "エラー");

            SendErrorLog(sessionLogService, logContext, error);

            return false;
        }
    }

    private static void ShowUpdateNotificationIfNeeded(AuthenticatedUserEntity authenticatedUser)
    {
        // Comparison is plain string equality: a latest version of "1.4.0" against a current
        // "1.4.0" shows nothing, while any difference, even an older value, opens the dialog; a
        // missing attribute gives "unknown".
        var currentVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                                 ?.InformationalVersion
                             ?? "unknown";

        if (string.IsNullOrWhiteSpace(authenticatedUser.LatestAddinVersion)
            || authenticatedUser.LatestAddinVersion == currentVersion)
        {
            return;
        }

        var dialog = new TaskDialog("アップデートのお知らせ")
        {
            MainInstruction = "最新版があります。",
            MainContent = $"最新バージョン: {authenticatedUser.LatestAddinVersion}\nダウンロードページを表示しますか？",
            CommonButtons = TaskDialogCommonButtons.None
        };
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "OK(ダウンロードページを開く)");
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "このまま実行");

        var result = dialog.Show();
        // The download page opens through the shell only for the first link with a non-blank URL;
        // otherwise the dialog just closes.
        if (result == TaskDialogResult.CommandLink1 && !string.IsNullOrWhiteSpace(authenticatedUser.AddinUrl))
        {
            Process.Start(new ProcessStartInfo(authenticatedUser.AddinUrl) { UseShellExecute = true });
        }
    }

    private static bool ConfirmAgreements(AuthenticatedUserEntity authenticatedUser)
    {
        // Each page is shown only if its URL is non-blank; a result other than true, including
        // null, counts as refusal and stops at once. With both URLs blank this returns true
        // without any dialog.
        if (!string.IsNullOrWhiteSpace(authenticatedUser.TermsUrl))
        {
            var termsDialog = new ObteRo.View.Auth.WebPageDialogView("利用規約", authenticatedUser.TermsUrl);
            if (termsDialog.ShowDialog() != true) return false;
        }

        if (!string.IsNullOrWhiteSpace(authenticatedUser.PrivacyUrl))
        {
            var privacyDialog = new ObteRo.View.Auth.WebPageDialogView("プライバシーポリシー", authenticatedUser.PrivacyUrl);
            if (privacyDialog.ShowDialog() != true) return false;
        }

        return true;
    }

    private static bool RequiresAgreementRecording(AuthenticatedUserEntity authenticatedUser)
    {
        // True exactly when at least one agreement page was shown, which after ConfirmAgreements
        // means it was accepted.
        return !string.IsNullOrWhiteSpace(authenticatedUser.TermsUrl)
               || !string.IsNullOrWhiteSpace(authenticatedUser.PrivacyUrl);
    }

    private static void SendErrorLog(
        SessionLogApplicationService sessionLogService,
        CommonLogContextValueObject context,
        Exception ex
    )
    {
        try
        {
            // Waits at most three seconds; a slower log lets the command continue while the task
            // keeps running, and a faulted task's AggregateException is swallowed below.
            Task.Run(() => sessionLogService.RecordAndFlushErrorAsync(Guid.NewGuid(), context, ex, "ログイン処理中", null, null, null))
                .Wait(TimeSpan.FromSeconds(3));
        }
        catch
        {
            // ログ送信失敗でアドイン全体を落とさない。
        }
    }
}
