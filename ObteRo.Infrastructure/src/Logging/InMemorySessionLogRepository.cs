using ObteRo.Domain.Logging;

namespace ObteRo.Infrastructure.Logging;

/// <summary>
/// セッションログのメモリ保存リポジトリ実装。
/// </summary>
public class InMemorySessionLogRepository : ISessionLogRepository
{
    /// <summary>
    /// Static field, so every instance shares one log: lines appended through any command's
    /// repository are sent by the next flush (an error or add-in shutdown).
    /// </summary>
    private static readonly List<LogLineValueObject> Entries = new();
    private static readonly object SyncRoot = new();

    public void Append(LogLineValueObject entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        lock (SyncRoot)
        {
            Entries.Add(entry);
        }
    }

    public IReadOnlyList<LogLineValueObject> GetAll()
    {
        lock (SyncRoot)
        {
            return Entries.ToList();
        }
    }

    public void Clear()
    {
        lock (SyncRoot)
        {
            Entries.Clear();
        }
    }
}
