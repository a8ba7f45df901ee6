/*
 * Contract for queuing actions, plus keyed exclusive actions that take a cancellable token.
 */
using Autodesk.Revit.UI;

namespace ObteRo.ExternalEvents;

public interface IExternalEventDispatcher : IDisposable
{
    void Enqueue(Action action);

    void EnqueueExclusive(string operationKey, Action<CancellationToken> action);

    void CancelExclusive();
}
