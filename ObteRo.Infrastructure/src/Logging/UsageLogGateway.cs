/*
 * Sends all of a command session's log lines as one JSON batch in a single authenticated POST and
 * reports the outcome as a bool. SendSessionLogAsync first resolves a bearer token: a
 * caller-supplied token wins, then silent MSAL acquisition, then the last cached token. It then
 * maps the entries to LogEntry objects, serializes them through LogBatchRequest and posts with one
 * shared HttpClient. Request errors and cancellations become false rather than exceptions.
 */
using ObteRo.Domain.Logging;
using ObteRo.Infrastructure.Auth;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ObteRo.Infrastructure.Logging;

/// <summary>
/// 使用ログ送信ゲートウェイ。
/// </summary>
public class UsageLogGateway : IUsageLogGateway
{
    private const string SessionLogUrl =
        "https://usage-logs.example/api/logs/session";

    /// <summary>
    /// Reused for every send; the token goes on each HttpRequestMessage, not on default headers, so
    /// concurrent sends never share auth state.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new HttpClient();

    /// <summary>
    /// コマンドセッションの全ログをまとめて送信する。
    /// </summary>
    public async Task<bool> SendSessionLogAsync(IReadOnlyList<LogLineValueObject> entries, string? accessToken = null)
    {
        string? token = await ResolveAccessTokenAsync(accessToken);
        // With no token nothing is posted, and the caller gets the same false as a failed POST.
        if (token == null) return false;

        var valueObjects = new List<LogEntry>();
        valueObjects.AddRange(entries.Select(entry => new LogEntry(
            entry.CommandSessionID,
            entry.Level,
            entry.Message,
            entry.Context,
            entry.GeneratedAtUtc,
            entry.ComponentFamilyName,
            entry.ComponentTypeName
        )));

        var request = new LogBatchRequest(valueObjects);
        return await TryPostAsync(SessionLogUrl, request.ToJson(), token);
    }

    /// <summary>
    /// アクセストークンを解決する。
    /// </summary>
    private async Task<string?> ResolveAccessTokenAsync(string? suppliedAccessToken)
    {
        // A whitespace-only token counts as absent and falls through to acquisition.
        if (!string.IsNullOrWhiteSpace(suppliedAccessToken))
            return suppliedAccessToken;

        return await TryAcquireAccessTokenAsync();
    }

    /// <summary>
    /// Silent でアクセストークンを取得。
    /// </summary>
    private async Task<string?> TryAcquireAccessTokenAsync()
    {
        IPublicClientApplication client = MsalClientProvider.Client;
        // Only the first cached account is tried.
        IAccount? account = (await client.GetAccountsAsync()).FirstOrDefault();

        // With no signed-in account, the last cached token is used instead of prompting.
        if (account == null)
            return LastAccessTokenCache.Get();

        try
        {
            var result = await client.AcquireTokenSilent(MsalClientProvider.Scopes, account)
                .ExecuteAsync();
            return result.AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            // Interactive sign-in is never attempted here; other MSAL exceptions propagate to the
            // caller.
            return LastAccessTokenCache.Get();
        }
    }

    /// <summary>
    /// Bearerトークン付きでJSONをPOSTする。
    /// </summary>
    private async Task<bool> TryPostAsync(string url, string json, string accessToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer",
                accessToken
            );
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await SharedHttpClient.SendAsync(request);
            // Any non-2xx status yields false, and the response body is ignored.
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            // HttpClient timeouts surface as TaskCanceledException and are reported like
            // connection errors.
            return false;
        }
    }
}
