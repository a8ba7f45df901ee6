/*
 * Forwards session log lines and an optional access token to the usage log gateway and returns the
 * gateway's success task unchanged. SessionLogApplicationService calls it during FlushAsync
 * without a token.
 */
using ObteRo.Domain.Logging;

namespace ObteRo.Application.Logging;

/// <summary>
/// 利用ログアプリケーションサービス
/// </summary>
public class UsageLogApplicationService
{
    private readonly IUsageLogGateway _usageLogGateway;

    /// <summary>
    /// コンストラクター
    /// </summary>
    public UsageLogApplicationService(IUsageLogGateway usageLogGateway)
    {
        ArgumentNullException.ThrowIfNull(usageLogGateway);
        _usageLogGateway = usageLogGateway;
    }

    /// <summary>
    /// セッションログを送信する
    /// </summary>
    public Task<bool> SendSessionLogAsync(
        IReadOnlyList<LogLineValueObject> entries,
        string? accessToken = null)
    {
        return _usageLogGateway.SendSessionLogAsync(entries, accessToken);
    }
}
