/*
 * Holds session log lines: append one, read them all, or clear them.
 */
namespace ObteRo.Domain.Logging;

public interface ISessionLogRepository
{
    void Append(LogLineValueObject entry);

    IReadOnlyList<LogLineValueObject> GetAll();

    void Clear();
}
