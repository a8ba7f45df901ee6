/*
 * Exception for route creation failures that carries only a message.
 */
namespace ObteRo.Application.Routing;

/// <summary>
/// ルート作成エラー
/// </summary>
public class RouteCreationException : Exception
{
    public RouteCreationException(string message) : base(message)
    {
    }
}
