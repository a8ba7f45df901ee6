namespace ObteRo.Domain.Logging;

/// <summary>
/// 1行単位のログを表すバリューオブジェクト。
/// </summary>
public sealed record LogLineValueObject
{
    /// <summary>
    /// LogLineValueObjectのインスタンスを初期化する。
    /// </summary>
    /// <param name="commandSessionID">実行したコマンド固有のセッションID。</param>
    /// <param name="level">ログレベル。</param>
    /// <param name="message">出力するメッセージ。</param>
    /// <param name="context">共通コンテキスト情報。</param>
    /// <param name="componentFamilyName">族名。取得できない場合はnull。</param>
    /// <param name="componentTypeName">タイプ名。取得できない場合はnull。</param>
    /// <exception cref="ArgumentException">メッセージが未入力の場合に発生する。</exception>
    public LogLineValueObject(
        Guid commandSessionID,
        LogLevel level,
        string message,
        CommonLogContextValueObject context,
        string? componentFamilyName = null,
        string? componentTypeName = null)
    {
        // A null context is rejected first, even when the message is also invalid.
        ArgumentNullException.ThrowIfNull(context);
        // Empty and whitespace-only messages are refused; other messages are kept untrimmed.
        if (string.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("メッセージを指定してください。", nameof(message));
        }

        CommandSessionID = commandSessionID;
        // Copied from the context, so SessionID always equals Context.SessionId.
        SessionID = context.SessionId;
        Level = level;
        Message = message;
        Context = context;
        // Unlike the context strings, missing family and type names stay null.
        ComponentFamilyName = componentFamilyName;
        ComponentTypeName = componentTypeName;
        // Taken at construction, so equal content logged at different times gives unequal records;
        // a with-copy keeps the original time.
        GeneratedAtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// 実行したコマンド固有のセッションID。
    /// </summary>
    public Guid CommandSessionID { get; }

    /// <summary>
    /// セッションID。
    /// </summary>
    public Guid SessionID { get; }

    /// <summary>
    /// ログレベル。
    /// </summary>
    public LogLevel Level { get; }

    /// <summary>
    /// ログメッセージ。
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// 共通コンテキスト情報。
    /// </summary>
    public CommonLogContextValueObject Context { get; }

    /// <summary>
    /// 族名。
    /// </summary>
    public string? ComponentFamilyName { get; }

    /// <summary>
    /// タイプ名。
    /// </summary>
    public string? ComponentTypeName { get; }

    /// <summary>
    /// ログ生成時のUTC時刻。
    /// </summary>
    public DateTime GeneratedAtUtc { get; }
}
