/*
 * Checks that the command authorization service refuses a session with no user, or with a rank
 * below what the required flags demand. It also checks that the message it returns is empty
 * exactly when it allows the command. A stub repository hands the service one fixed user, or null.
 */
using ObteRo.Application.Auth;
using ObteRo.Domain.Auth;
using Xunit;

namespace ObteRo.Tests.Application;

public class CommandAuthorizationTests
{
    // A "|" requirement refuses no session and any rank below its lowest one.
    [Theory]
    [InlineData(null, false, "認証済みユーザーではない")]
    [InlineData(UserRank.Contractor, false, "PremiumUser 以上が必要です。現在のランク: Contractor")]
    public void CommandRunsOnlyForASessionOfEnoughRank(UserRank? rank, bool expected, string expectedMessage)
    {
        var service = new CommandAuthorizationApplicationService(new SessionRepository(
            rank is null ? null : new AuthenticatedUserEntity("user-1", "name", "mail", "tenant", rank.Value)));

        // The requirement combines two ranks with "|"; the refusal message names PremiumUser as
        // the lowest one allowed.
        var authorized = service.TryAuthorize(UserRank.PremiumUser | UserRank.Leader, out var message);

        Assert.Equal(expected, authorized);
        Assert.Contains(expectedMessage, message);
        // An empty message and success must go together.
        Assert.Equal(expected, message.Length == 0);
    }

    /// <summary>
    /// Only GetCurrent is read; the other members throw, so any write to the session fails the
    /// test.
    /// </summary>
    private sealed class SessionRepository(AuthenticatedUserEntity? user) : IAuthenticationSessionRepository
    {
        public AuthenticatedUserEntity? GetCurrent() => user;
        public void SetCurrent(AuthenticatedUserEntity user) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();
    }
}
