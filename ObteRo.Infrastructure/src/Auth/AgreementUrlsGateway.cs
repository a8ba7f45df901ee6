/*
 * Fetches the terms-of-use and privacy-policy URLs and keeps the result in the process-wide
 * AgreementUrlsCache. A cached value is returned without any request. Otherwise a GET is sent, the
 * JSON is deserialized and a non-null result is cached. A non-success status, a transport error, a
 * timeout or malformed JSON all return null, and null is never cached, so the next call tries the
 * request again.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ObteRo.Infrastructure.Auth
{
    /// <summary>
    /// 利用規約・プライバシーポリシーURL取得APIクライアント実装
    /// </summary>
    public class AgreementUrlsGateway : Domain.Auth.IAgreementUrlsGateway
    {
        private const string AgreementUrlsUrl = "https://agreement-urls.example/api/agreementUrls";
        private static readonly HttpClient SharedHttpClient = new HttpClient();
        /// <summary>
        /// Case-insensitive matching lets JSON property names bind to the value object's properties
        /// whatever their casing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        public async Task<Domain.Auth.AgreementUrlsResultValueObject?> GetAgreementUrlsAsync(CancellationToken cancellationToken = default)
        {
            // The cache is checked outside the try, so once a value is stored the environment
            // variable is not read again and no request is sent.
            var cached = AgreementUrlsCache.Get();
            if (cached != null)
            {
                return cached;
            }

            try
            {
                // OBTERO_AGREEMENT_URLS_URL points the request at another server, such as the stand-in in stubs/AgreementUrls.
                var url = Environment.GetEnvironmentVariable("OBTERO_AGREEMENT_URLS_URL") ?? AgreementUrlsUrl;
                var response = await SharedHttpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                var result = JsonSerializer.Deserialize<Domain.Auth.AgreementUrlsResultValueObject>(responseText, JsonOptions);
                // Deserialize returns null when the body is the JSON literal null. That null is
                // returned to the caller but not stored.
                if (result != null)
                {
                    AgreementUrlsCache.Set(result);
                }
                return result;
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // As in the other gateways, only a timeout becomes null here; a cancellation the
                // caller asked for propagates.
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
