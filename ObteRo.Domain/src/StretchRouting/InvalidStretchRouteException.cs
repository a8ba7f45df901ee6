/*
 * Domain exception for an invalid stretch route; it carries only a message.
 */
namespace ObteRo.Domain.StretchRouting;

public class InvalidStretchRouteException : ObteRo.Domain.Exception.DomainException
{
    public InvalidStretchRouteException(string message)
        : base(message)
    {
    }
}
