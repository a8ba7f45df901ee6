namespace ObteRo.Domain.Exception;

/// <summary>
/// Raised when a domain rule is broken; carries only a message.
/// </summary>
public class DomainException : System.Exception
{
    public DomainException(string message)
        : base(message)
    {
    }
}
