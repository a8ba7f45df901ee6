/*
 * Turns an MSAL AuthenticationResult into a flat record of strings. Parse reads identity claims
 * from the ID token, or from the access token when the ID token is blank. It converts exp and iat
 * from Unix seconds into formatted dates. It then reads audience and scope from the access token
 * through ParseAccessTokenClaims. Absent claims and unparsable times become empty strings rather
 * than null.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using Microsoft.Identity.Client;

namespace ObteRo.Infrastructure.Auth
{
    /// <summary>
    /// Immutable result of JwtTokenParser.Parse; every property is assigned once in the
    /// constructor, and an empty string means the value was absent.
    /// </summary>
    public class ParsedAuthenticationToken
    {
        public string Oid { get; }
        public string Sub { get; }
        public string Name { get; }
        public string Email { get; }
        public string PreferredUsername { get; }
        public string TenantId { get; }
        public string Issuer { get; }
        public string Audience { get; }
        public string JwtId { get; }
        public string Scope { get; }
        public string TokenType { get; }
        /// <summary>
        /// The two raw token strings are stored exactly as taken from the AuthenticationResult,
        /// beside the values decoded from them.
        /// </summary>
        public string RawIdToken { get; }
        public string RawAccessToken { get; }
        public string AccessTokenAudience { get; }
        public string AccessTokenScope { get; }
        /// <summary>
        /// Expiry is kept in local time and in UTC. Both strings, and IssuedAtUtc, use the format
        /// yyyy/MM/dd HH:mm:ss.
        /// </summary>
        public string ExpiresOnLocal { get; }
        public string ExpiresOnUtc { get; }
        public string IssuedAtUtc { get; }

        public ParsedAuthenticationToken(
            string oid,
            string sub,
            string name,
            string email,
            string preferredUsername,
            string tenantId,
            string issuer,
            string audience,
            string jwtId,
            string scope,
            string tokenType,
            string rawIdToken,
            string rawAccessToken,
            string accessTokenAudience,
            string accessTokenScope,
            string expiresOnLocal,
            string expiresOnUtc,
            string issuedAtUtc)
        {
            Oid = oid;
            Sub = sub;
            Name = name;
            Email = email;
            PreferredUsername = preferredUsername;
            TenantId = tenantId;
            Issuer = issuer;
            Audience = audience;
            JwtId = jwtId;
            Scope = scope;
            TokenType = tokenType;
            RawIdToken = rawIdToken;
            RawAccessToken = rawAccessToken;
            AccessTokenAudience = accessTokenAudience;
            AccessTokenScope = accessTokenScope;
            ExpiresOnLocal = expiresOnLocal;
            ExpiresOnUtc = expiresOnUtc;
            IssuedAtUtc = issuedAtUtc;
        }
    }

    public static class JwtTokenParser
    {
        public static ParsedAuthenticationToken Parse(AuthenticationResult result)
        {
            // IsNullOrWhiteSpace sends a whitespace-only ID token to the same fallback as a
            // missing one.
            var jwtSource = !string.IsNullOrWhiteSpace(result.IdToken) ? result.IdToken : result.AccessToken;

            var tokenHandler = new JwtSecurityTokenHandler();
            // This ReadJwtToken call is not inside a try, so a jwtSource that is not in JWT form
            // makes Parse itself throw. ParseAccessTokenClaims catches that same case.
            var jwt = tokenHandler.ReadJwtToken(jwtSource);

            // GetClaim tries the claim types in the order given and returns the first non-blank
            // value, or an empty string. For example, GetClaim("emails", "email") returns the
            // emails claim when present and otherwise falls back to email. Only the first claim of
            // each type is looked at.
            string GetClaim(params string[] claimTypes)
            {
                foreach (var type in claimTypes)
                {
                    var value = jwt.Claims.FirstOrDefault(la => la.Type == type)?.Value;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
                return string.Empty;
            }

            var expValue = GetClaim("exp");
            var issuedAtValue = GetClaim("iat");
            var expiresOnLocal = string.Empty;
            var expiresOnUtc = string.Empty;

            // TryParse leaves both expiry strings empty when exp is missing or not an integer,
            // instead of throwing.
            if (long.TryParse(expValue, out var expSeconds))
            {
                var expDateTimeOffset = DateTimeOffset.FromUnixTimeSeconds(expSeconds);
                // LocalDateTime uses the machine's time zone, so ExpiresOnLocal can differ between
                // machines for the same token, while ExpiresOnUtc cannot.
                expiresOnLocal = expDateTimeOffset.LocalDateTime.ToString("yyyy/MM/dd HH:mm:ss");
                expiresOnUtc = expDateTimeOffset.UtcDateTime.ToString("yyyy/MM/dd HH:mm:ss");
            }

            var issuedAtUtc = string.Empty;
            if (long.TryParse(issuedAtValue, out var issuedAtSeconds))
            {
                issuedAtUtc = DateTimeOffset.FromUnixTimeSeconds(issuedAtSeconds).UtcDateTime.ToString("yyyy/MM/dd HH:mm:ss");
            }

            // Audience and scope are always read from the access token, even when the other claims
            // came from the ID token. The audience field (from jwtSource) and AccessTokenAudience
            // can therefore hold different values.
            var (accessTokenAudience, accessTokenScope) = ParseAccessTokenClaims(result.AccessToken);

            return new ParsedAuthenticationToken(
                oid: GetClaim("oid"),
                sub: GetClaim("sub"),
                name: GetClaim("name"),
                email: GetClaim("emails", "email"),
                preferredUsername: GetClaim("preferred_username"),
                tenantId: GetClaim("tid"),
                issuer: GetClaim("iss"),
                audience: GetClaim("aud"),
                jwtId: GetClaim("jti"),
                scope: GetClaim("scp"),
                tokenType: GetClaim("typ"),
                rawIdToken: result.IdToken,
                rawAccessToken: result.AccessToken,
                accessTokenAudience: accessTokenAudience,
                accessTokenScope: accessTokenScope,
                expiresOnLocal: expiresOnLocal,
                expiresOnUtc: expiresOnUtc,
                issuedAtUtc: issuedAtUtc);
        }

        private static (string audience, string scope) ParseAccessTokenClaims(string accessToken)
        {
            // A missing or blank access token yields two empty strings without any parsing.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return (string.Empty, string.Empty);
            }

            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwt = tokenHandler.ReadJwtToken(accessToken);

                // A token can carry several audiences; they are joined with commas, so audiences a
                // and b give "a,b" and none gives an empty string.
                var audience = string.Join(",", jwt.Audiences);
                // Whichever of scp or scope appears first among the claims is used, so either
                // spelling is accepted.
                var scope = jwt.Claims.FirstOrDefault(c => c.Type == "scp" || c.Type == "scope")?.Value ?? string.Empty;

                return (audience, scope);
            }
            catch (ArgumentException)
            {
                // ReadJwtToken throws an ArgumentException-derived exception for a string that is
                // not a JWT. The audience slot then holds a fixed message instead of a value, and
                // the scope stays empty.
                return ("(JWT形式ではありません)", string.Empty);
            }
        }
    }
}
