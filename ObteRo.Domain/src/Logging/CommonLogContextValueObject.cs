namespace ObteRo.Domain.Logging;

/// <summary>
/// アドイン共通のログ文脈情報を保持するバリューオブジェクト。
/// </summary>
public sealed record CommonLogContextValueObject
{
    /// <summary>
    /// CommonLogContextValueObjectのインスタンスを初期化する。
    /// </summary>
    /// <param name="revitVersion">Revitのバージョン。</param>
    /// <param name="username">ユーザー名。</param>
    /// <param name="addinVersion">アドインのバージョン。</param>
    /// <param name="addinName">アドイン名。</param>
    /// <param name="sessionId">セッションID。</param>
    /// <param name="userId">ユーザーID。</param>
    public CommonLogContextValueObject(string revitVersion, string username, string addinVersion, string addinName, Guid sessionId, string? userId = null)
    {
        // Null strings are stored as empty, so these properties are never null and record equality
        // treats null and empty input alike.
        RevitVersion = revitVersion ?? string.Empty;
        Username = username ?? string.Empty;
        AddinVersion = addinVersion ?? string.Empty;
        AddinName = addinName ?? string.Empty;
        // Guid.Empty is accepted as is.
        SessionId = sessionId;
        // An omitted or null user ID also becomes empty rather than null.
        UserId = userId ?? string.Empty;
    }

    /// <summary>
    /// Revitのバージョン。
    /// </summary>
    public string RevitVersion { get; }

    /// <summary>
    /// アプリケーション実行ユーザー名。
    /// </summary>
    public string Username { get; }

    /// <summary>
    /// ユーザーID。
    /// </summary>
    public string UserId { get; }

    /// <summary>
    /// アドインバージョン。
    /// </summary>
    public string AddinVersion { get; }

    /// <summary>
    /// アドイン名。
    /// </summary>
    public string AddinName { get; }

    /// <summary>
    /// セッションID識別子。
    /// </summary>
    public Guid SessionId { get; }
}
