/*
 * Signs a user in through the shared MSAL client, trying silent token acquisition first and
 * falling back to an interactive prompt when MSAL reports that user interaction is required. A
 * successful sign-in parses the token for display and stores the access token in
 * LastAccessTokenCache. It then asks the license gateway for the user's license and reads identity
 * claims from the token. RecordAgreementAsync reuses that stored access token, so it only reaches
 * the agreement gateway after a sign-in has cached one. SignOutAsync removes every account the
 * MSAL client holds.
 */
using Microsoft.Identity.Client;
using ObteRo.Domain.Auth;

namespace ObteRo.Infrastructure.Auth;

/// <summary>
/// Azure AD B2C への認証を MSAL を通じて実行するゲートウェイ実装。
/// </summary>
public class MsalUserAuthenticationGateway : IUserAuthenticationGateway
{
    private readonly ILicenseGateway _licenseGateway;
    private readonly IAgreementGateway _agreementGateway;

    /// <summary>
    /// 最後にサインインで取得したトークンの解析結果。
    /// </summary>
    public ParsedAuthenticationToken? LastParsedToken { get; private set; }

    /// <summary>
    /// The parameterless constructor wires in the default license and agreement gateways, while the
    /// other constructor accepts substitutes and rejects null for either one.
    /// </summary>
    public MsalUserAuthenticationGateway()
        : this(new LicenseGateway(), new AgreementGateway())
    {
    }

    public MsalUserAuthenticationGateway(ILicenseGateway licenseGateway, IAgreementGateway agreementGateway)
    {
        ArgumentNullException.ThrowIfNull(licenseGateway);
        ArgumentNullException.ThrowIfNull(agreementGateway);
        _licenseGateway = licenseGateway;
        _agreementGateway = agreementGateway;
    }

    public async Task<(AuthenticatedIdentityValueObject, LicenseCheckResultValueObject)> SignInAsync(
        CancellationToken cancellationToken = default)
    {
        var client = MsalClientProvider.Client;
        IEnumerable<IAccount> accounts = await client.GetAccountsAsync().ConfigureAwait(false);
        // Only the first cached account is tried, and it is null when nothing is cached.
        IAccount? account = accounts.FirstOrDefault();

        AuthenticationResult result;
        try
        {
            // まずサイレント取得を試行
            result = await client
                .AcquireTokenSilent(MsalClientProvider.Scopes, account)
                .ExecuteAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (MsalUiRequiredException)
        {
            // ユーザー操作が必要な場合はインタラクティブに取得
            result = await client
                .AcquireTokenInteractive(MsalClientProvider.Scopes)
                .ExecuteAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        // 生のIDトークン・クレームをUI表示用に解析
        LastParsedToken = JwtTokenParser.Parse(result);

        // LicenseGateway への問い合わせに使うため、アクセストークンをキャッシュに保存
        LastAccessTokenCache.Set(result.AccessToken);

        // The license lookup uses the access token from this sign-in, and a null result becomes an
        // exception, so callers never receive a null license.
        LicenseCheckResultValueObject license = await _licenseGateway
            .GetLicenseAsync(result.AccessToken, cancellationToken)
            .ConfigureAwait(false);
        if (license == null)
        {
            throw new InvalidOperationException("ライセンス情報の確認に失敗しました。時間をおいて再度お試しください。");
        }

        return (ParseIdentity(result), license);
    }

    public async Task SignOutAsync()
    {
        var client = MsalClientProvider.Client;
        IEnumerable<IAccount> accounts = await client.GetAccountsAsync().ConfigureAwait(false);
        // Every cached account is removed rather than just one.
        foreach (IAccount account in accounts)
        {
            await client.RemoveAsync(account).ConfigureAwait(false);
        }
    }

    public async Task<bool> RecordAgreementAsync(CancellationToken cancellationToken = default)
    {
        // This is the token that SignInAsync stored; when it is missing or blank, the method
        // returns false without calling the agreement gateway.
        var accessToken = LastAccessTokenCache.Get();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return false;
        }

        return await _agreementGateway.RecordAgreementAsync(accessToken, cancellationToken).ConfigureAwait(false);
    }

    private AuthenticatedIdentityValueObject ParseIdentity(AuthenticationResult result)
    {
        // IdToken を優先し、なければ AccessToken からクレームを読み取る
        // これにより、ID Token使用時のクレームと、アクセストークン使用時のクレームの両方をサポート
        string idToken = !string.IsNullOrWhiteSpace(result.IdToken) ? result.IdToken : result.AccessToken;

        var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
        var jwt = handler.ReadJwtToken(idToken);

        // GetClaim checks the claim types in the given order and returns the first non-blank
        // value, or an empty string if none has one; for example, with no "oid" claim and "sub"
        // set to "abc", the result is "abc".
        string GetClaim(string[] claimTypes)
        {
            foreach (var type in claimTypes)
            {
                var claim = jwt.Claims.FirstOrDefault(c => c.Type == type)?.Value;
                if (!string.IsNullOrWhiteSpace(claim))
                    return claim;
            }
            return string.Empty;
        }

        // Azure AD B2C クレームマッピング（標準OIDC対応）
        var subjectId = GetClaim(new[] { "oid", "sub" });
        var name = GetClaim(new[] { "name" });
        var email = GetClaim(new[] { "emails", "email" });
        var tenantId = GetClaim(new[] { "tid" });

        return new AuthenticatedIdentityValueObject(subjectId, name, email, tenantId);
    }
}
