using System;
using ObteRo.Domain.Logging;

namespace ObteRo.Infrastructure.Auth
{
    /// <summary>
    /// 使用ログ送信APIへ送る1行分のログ。
    /// </summary>
    public sealed record LogEntry(
        Guid CommandSessionId,
        LogLevel Level,
        string Message,
        CommonLogContextValueObject Context,
        DateTime GeneratedAtUtc,
        string? ComponentFamilyName,
        string? ComponentTypeName);
}
