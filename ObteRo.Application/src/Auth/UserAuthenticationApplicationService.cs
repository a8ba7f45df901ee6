/*
 * Signs users in and out through an external gateway and keeps the resulting user in a session
 * repository that other services read. SignInAsync merges the gateway's identity and license
 * results into one AuthenticatedUserEntity and stores it as current. SignOutAsync clears the
 * stored user, and TryGetCurrentUser reads it back. Recording agreement goes straight to the
 * gateway and leaves the session as it is.
 */
using ObteRo.Domain.Auth;

namespace ObteRo.Application.Auth;

/// <summary>
/// 利用者認証アプリケーションサービス。
/// </summary>
public class UserAuthenticationApplicationService
{
    private readonly IUserAuthenticationGateway _authenticationGateway;
    private readonly IAuthenticationSessionRepository _sessionRepository;

    /// <summary>
    /// <see cref="UserAuthenticationApplicationService"/> インスタンスを生成する。
    /// </summary>
    /// <param name="authenticationGateway">外部認証へアクセスする <see cref="IUserAuthenticationGateway"/>。</param>
    /// <param name="sessionRepository">認証セッションを保持する <see cref="IAuthenticationSessionRepository"/>。</param>
    public UserAuthenticationApplicationService(
        IUserAuthenticationGateway authenticationGateway,
        IAuthenticationSessionRepository sessionRepository)
    {
        ArgumentNullException.ThrowIfNull(authenticationGateway);
        ArgumentNullException.ThrowIfNull(sessionRepository);

        _authenticationGateway = authenticationGateway;
        _sessionRepository = sessionRepository;
    }

    /// <summary>
    /// 外部認証でサインインし、ライセンス情報を含む利用者セッションを保持する。
    /// </summary>
    /// <param name="cancellationToken">キャンセル通知。</param>
    /// <returns>認証に成功した利用者セッション。</returns>
    public async Task<AuthenticatedUserEntity> SignInAsync(CancellationToken cancellationToken = default)
    {
        // The gateway returns identity and license data as a tuple. Both parts are needed because
        // the entity combines who the user is with the rank, add-in version and URLs from the
        // license.
        var (identity, licenseResult) = await _authenticationGateway.SignInAsync(cancellationToken).ConfigureAwait(false);
        var user = new AuthenticatedUserEntity(
            identity.UserId,
            identity.Name,
            identity.Email,
            identity.TenantId,
            licenseResult.Rank,
            licenseResult.LatestAddinVersion,
            licenseResult.AddinUrl,
            licenseResult.TermsUrl,
            licenseResult.PrivacyUrl);

        // The user is stored only after the gateway call and entity construction succeed, so a
        // failed or cancelled sign-in leaves any earlier session in place.
        _sessionRepository.SetCurrent(user);
        return user;
    }

    /// <summary>
    /// 現在の利用者認証を解除する。
    /// </summary>
    /// <returns>解除処理の完了を表す <see cref="Task"/>。</returns>
    public async Task SignOutAsync()
    {
        await _authenticationGateway.SignOutAsync().ConfigureAwait(false);
        // The session is cleared only after the gateway sign-out completes. If that call throws,
        // the current user stays in the repository.
        _sessionRepository.Clear();
    }

    /// <summary>
    /// 現在の利用者が同意済みであることを記録する。
    /// </summary>
    /// <param name="cancellationToken">キャンセル通知に使うトークン。</param>
    /// <returns>記録に成功した場合は <c>true</c> 。</returns>
    public Task<bool> RecordAgreementAsync(CancellationToken cancellationToken = default)
    {
        return _authenticationGateway.RecordAgreementAsync(cancellationToken);
    }

    /// <summary>
    /// 認証済み利用者セッションを取得する。
    /// </summary>
    /// <param name="user">取得した利用者セッション。</param>
    /// <returns>認証済み利用者が存在する場合は <c>true</c> 。</returns>
    public bool TryGetCurrentUser(out AuthenticatedUserEntity? user)
    {
        // A null from the repository means nobody is signed in; the out value is then null and the
        // method returns false.
        user = _sessionRepository.GetCurrent();
        return user is not null;
    }
}
