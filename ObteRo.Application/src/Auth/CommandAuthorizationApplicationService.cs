/*
 * Decides whether the signed-in user may run a command. It reads the current session from the
 * repository and compares the user's rank with the required rank through the domain service. The
 * out message is empty on success and otherwise explains the refusal, so callers can show it as
 * is.
 */
using ObteRo.Domain.Auth;

namespace ObteRo.Application.Auth;

/// <summary>
/// コマンドの実行権限を検証するアプリケーションサービス。
/// </summary>
public class CommandAuthorizationApplicationService
{
    private readonly IAuthenticationSessionRepository _sessionRepository;

    /// <summary>
    /// <see cref="CommandAuthorizationApplicationService"/> インスタンスを生成する。
    /// </summary>
    /// <param name="sessionRepository">認証セッションへアクセスする <see cref="IAuthenticationSessionRepository"/>。</param>
    public CommandAuthorizationApplicationService(IAuthenticationSessionRepository sessionRepository)
    {
        ArgumentNullException.ThrowIfNull(sessionRepository);

        _sessionRepository = sessionRepository;
    }

    /// <summary>
    /// 現在の利用者が指定ランクで実行可能かを判定する。
    /// </summary>
    /// <param name="requiredRank">このコマンドに必要なランク。</param>
    /// <param name="message">権限不足時に表示するメッセージ。</param>
    /// <returns>実行可能なら <c>true</c> 。</returns>
    public bool TryAuthorize(UserRank requiredRank, out string message)
    {
        var currentUser = _sessionRepository.GetCurrent();
        // With no session the rank check is never reached, and the caller gets the
        // not-authenticated message instead of a rank comparison.
        if (currentUser is null)
        {
            message = "認証済みユーザーではないため、このコマンドは実行できません。";
            return false;
        }

        if (CommandAuthorizationDomainService.IsAuthorized(currentUser.Rank, requiredRank))
        {
            message = string.Empty;
            return true;
        }

        // The refusal names both the required rank and the current rank in display form, so the
        // user can see the gap.
        message =
            $"このコマンドの実行には {CommandAuthorizationDomainService.ToDisplayName(requiredRank)} 以上が必要です。" +
            $"現在のランク: {CommandAuthorizationDomainService.ToDisplayName(currentUser.Rank)}";
        return false;
    }
}
