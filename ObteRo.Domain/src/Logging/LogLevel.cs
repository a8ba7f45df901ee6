/*
 * Log severity levels Info, Warning and Error, numbered 0 to 2.
 */
namespace ObteRo.Domain.Logging;

public enum LogLevel
{
    Info,
    Warning,
    Error,
}
