/*
 * Queries the v2 license endpoint with the user's bearer token and turns the JSON reply into a
 * LicenseCheckResultValueObject. GetLicenseAsync handles the transport: a non-success status, a
 * transport error or a timeout yields null. ParseResponse handles the content: malformed JSON or a
 * code with no UserRank member also yields null. Callers therefore get null for every failure
 * without knowing which one, while a cancellation they asked for still throws.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ObteRo.Domain.Auth;

namespace ObteRo.Infrastructure.Auth
{
    /// <summary>
    /// ライセンス照会APIクライアント実装
    /// </summary>
    public class LicenseGateway : ILicenseGateway
    {
        private const string CheckLicenseUrl = "https://license-api.example/api/v2/me/license";
        private static readonly HttpClient SharedHttpClient = new HttpClient();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Private shape of the response body. Properties bind case-insensitively through
        /// JsonOptions, and the string properties stay null when absent.
        /// </summary>
        private sealed class LicenseCheckResponseDto
        {
            /// <summary>
            /// With AllowReadingFromString, the code is accepted as a JSON number or a quoted
            /// string, so 2 and "2" both read as 2.
            /// </summary>
            [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
            public int LicenseCode { get; set; }

            public string? AddinVersion { get; set; }

            public string? AddinUrl { get; set; }

            public string? TermsUrl { get; set; }

            public string? PrivacyUrl { get; set; }
        }

        public async Task<LicenseCheckResultValueObject?> GetLicenseAsync(string accessToken, CancellationToken cancellationToken = default)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, CheckLicenseUrl))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                    var response = await SharedHttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }

                    var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    return ParseResponse(responseText);
                }
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return null;
            }
        }

        private static LicenseCheckResultValueObject? ParseResponse(string responseText)
        {
            try
            {
                var dto = JsonSerializer.Deserialize<LicenseCheckResponseDto>(responseText, JsonOptions);
                // Enum.IsDefined makes sure the cast below never yields a value outside UserRank.
                // A missing licenseCode leaves the default 0, which passes only if UserRank
                // defines 0. A JSON null body gives a null dto and returns null.
                if (dto == null || !Enum.IsDefined(typeof(UserRank), dto.LicenseCode))
                {
                    return null;
                }

                // Version and URL fields are passed on unchanged and may be null.
                return new LicenseCheckResultValueObject(
                    (UserRank)dto.LicenseCode,
                    dto.AddinVersion,
                    dto.AddinUrl,
                    dto.TermsUrl,
                    dto.PrivacyUrl);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
