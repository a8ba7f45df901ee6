/*
 * Signals that unit creation cannot continue, as an InvalidOperationException with message and
 * inner-exception constructors.
 */
namespace ObteRo.Domain.Unit;

/// <summary>
/// ユニット作成を続行できない理由を表す例外。
/// </summary>
public class UnitCreationFallbackException : InvalidOperationException
{
    public UnitCreationFallbackException(string message) : base(message)
    {
    }

    public UnitCreationFallbackException(
        string message,
        System.Exception innerException) : base(message, innerException)
    {
    }
}
