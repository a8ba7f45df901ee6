/*
 * Records the user's agreement by sending a bearer-authenticated POST to the v2 agreements
 * endpoint. The outcome becomes one bool: true only for a success status code, and false for any
 * other status, a transport error or a timeout.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ObteRo.Infrastructure.Auth
{
    /// <summary>
    /// v2 API使用時の同意記録APIクライアント実装
    /// </summary>
    public class AgreementGateway : Domain.Auth.IAgreementGateway
    {
        private const string AgreementUrl = "https://license-api.example/api/v2/me/agreements";
        /// <summary>
        /// One static HttpClient serves every instance of this gateway for the whole process.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient();

        public async Task<bool> RecordAgreementAsync(string accessToken, CancellationToken cancellationToken = default)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, AgreementUrl))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                    var response = await SharedHttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    return response.IsSuccessStatusCode;
                }
            }
            catch (HttpRequestException)
            {
                return false;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A TaskCanceledException is caught only while the caller's token is not
                // cancelled, which is how an HttpClient timeout shows up. A cancellation the
                // caller asked for is not caught and still propagates.
                return false;
            }
        }
    }
}
