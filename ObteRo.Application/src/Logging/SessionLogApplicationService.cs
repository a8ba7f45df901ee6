/*
 * Buffers session log lines in a repository and sends them in batches through the usage log
 * service. A command's start is not written when it begins. BeginCommand only remembers the name
 * under a new session id, and the start line is appended later by EndCommand when a family or type
 * name is given, or by RecordPendingBeginOnError on failure. Error lines are flushed immediately,
 * while info lines wait for FlushAsync. Because each pending entry is removed the first time
 * either method sees its id, a start line is written at most once.
 */
using ObteRo.Domain.Logging;

namespace ObteRo.Application.Logging;

/// <summary>
/// セッションログアプリケーションサービス
/// </summary>
public class SessionLogApplicationService
{
    private readonly ISessionLogRepository _sessionLogRepository;
    private readonly UsageLogApplicationService _usageLogApplicationService;
    /// <summary>
    /// Maps a session id to a command name whose start line has not been written yet. Entries leave
    /// only through Remove in EndCommand and RecordPendingBeginOnError.
    /// </summary>
    private readonly Dictionary<Guid, string> _pendingBeginCommandNames = new();

    /// <summary>
    /// コンストラクター
    /// </summary>
    public SessionLogApplicationService(
        ISessionLogRepository sessionLogRepository,
        UsageLogApplicationService usageLogApplicationService)
    {
        ArgumentNullException.ThrowIfNull(sessionLogRepository);
        ArgumentNullException.ThrowIfNull(usageLogApplicationService);
        _sessionLogRepository = sessionLogRepository;
        _usageLogApplicationService = usageLogApplicationService;
    }

    /// <summary>
    /// コマンド開始を記録する
    /// </summary>
    public Guid BeginCommand(string commandName, CommonLogContextValueObject context)
    {
        var commandSessionID = Guid.NewGuid();
        _pendingBeginCommandNames[commandSessionID] = commandName;
        return commandSessionID;
    }

    /// <summary>
    /// コマンド完了を記録する。familyName / typeName がともに空の場合は何も記録しない
    /// </summary>
    public void EndCommand(
        Guid commandSessionID,
        string commandName,
        CommonLogContextValueObject context,
        string? familyName = null,
        string? typeName = null)
    {
        var hasFamilyType = !string.IsNullOrEmpty(familyName) || !string.IsNullOrEmpty(typeName);
        // Remove runs before the early return below. A command that ends with no family or type
        // name still drops its pending start and writes nothing.
        var hadPendingBegin = _pendingBeginCommandNames.Remove(commandSessionID, out var storedName);

        if (!hasFamilyType)
            return;

        // The start line is appended just before the completion line, so both appear together,
        // start first, under the same session id.
        if (hadPendingBegin)
        {
            _sessionLogRepository.Append(new LogLineValueObject(
                commandSessionID,
                LogLevel.Info,
                $"{storedName} 開始",
                context,
                null,
                null));
        }

        _sessionLogRepository.Append(new LogLineValueObject(
            commandSessionID,
            LogLevel.Info,
            $"{commandName} 完了",
            context,
            familyName,
            typeName));
    }

    /// <summary>
    /// エラー発生時に、保留中の「コマンド開始」ログが未記録であれば記録する
    /// </summary>
    public void RecordPendingBeginOnError(Guid commandSessionID, CommonLogContextValueObject context)
    {
        // If there is no pending entry because it was already written or ended, or the id is
        // unknown, nothing is appended.
        if (!_pendingBeginCommandNames.Remove(commandSessionID, out var name))
            return;

        _sessionLogRepository.Append(new LogLineValueObject(
            commandSessionID,
            LogLevel.Info,
            $"{name} 開始",
            context,
            null,
            null));
    }

    /// <summary>
    /// エラーを記録し、即座にフラッシュする
    /// </summary>
    public async Task<bool> RecordAndFlushErrorAsync(
        Guid commandSessionID,
        CommonLogContextValueObject context,
        Exception exception,
        string currentStatus,
        string? diagnosticInfo = null,
        string? componentFamilyName = null,
        string? componentTypeName = null)
    {
        RecordPendingBeginOnError(commandSessionID, context);

        // Leading whitespace is trimmed from the exception text. Example: a status of "Routing"
        // with no diagnostic info gives a message beginning "[Routing] " followed by the
        // exception's type and message.
        var exceptionText = exception.ToString().TrimStart();
        var message = string.IsNullOrEmpty(diagnosticInfo)
            ? $"[{currentStatus}] {exceptionText}"
            : $"[{currentStatus}] {exceptionText}\n[診断情報] {diagnosticInfo}";

        _sessionLogRepository.Append(new LogLineValueObject(
            commandSessionID,
            LogLevel.Error,
            message,
            context,
            componentFamilyName,
            componentTypeName));

        // The flush sends every buffered line, not only this error. It returns false when sending
        // fails.
        return await FlushAsync();
    }

    /// <summary>
    /// 情報ログを記録する（フラッシュしない）
    /// </summary>
    public void RecordInfo(CommonLogContextValueObject context, string message, Guid? commandSessionID = null)
    {
        // Without a session id, each info line gets a fresh Guid and is tied to no command.
        _sessionLogRepository.Append(new LogLineValueObject(
            commandSessionID ?? Guid.NewGuid(),
            LogLevel.Info,
            message,
            context,
            null,
            null));
    }

    /// <summary>
    /// 蓄積されたセッションログをすべて送信する
    /// </summary>
    public async Task<bool> FlushAsync()
    {
        var entries = _sessionLogRepository.GetAll();
        // An empty buffer counts as success without calling the usage log service.
        if (entries.Count == 0)
            return true;

        var success = await _usageLogApplicationService.SendSessionLogAsync(entries);
        // The buffer is cleared only after a successful send, so after a failure the same lines
        // are sent again on the next flush.
        if (success)
            _sessionLogRepository.Clear();

        return success;
    }
}
