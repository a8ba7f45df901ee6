/*
 * Sends a batch of session log lines, with an optional access token that defaults to null, and
 * reports success as a bool.
 */
namespace ObteRo.Domain.Logging;

public interface IUsageLogGateway
{
    Task<bool> SendSessionLogAsync(
        IReadOnlyList<LogLineValueObject> entries,
        string? accessToken = null);
}
