using System.Collections.Concurrent;
using Autodesk.Revit.UI;

namespace ObteRo.ExternalEvents;

/// <summary>
/// Runs queued actions in Revit's API context through one ExternalEvent. It must be created inside
/// an API context (a command or an external event), because ExternalEvent.Create requires one.
/// </summary>
public sealed class RevitExternalEventDispatcher : IExternalEventDispatcher
{
    private readonly QueueHandler _handler = new();
    private readonly ExternalEvent _externalEvent;
    /// <summary>
    /// Token source of the latest exclusive action. A new exclusive action cancels the previous one,
    /// so at most one is live at a time.
    /// </summary>
    private CancellationTokenSource? _exclusiveCancellation;

    public RevitExternalEventDispatcher()
    {
        _externalEvent = ExternalEvent.Create(_handler);
    }

    public void Enqueue(Action action)
    {
        _handler.Actions.Enqueue(action);
        _externalEvent.Raise();
    }

    public void EnqueueExclusive(string operationKey, Action<CancellationToken> action)
    {
        CancelExclusive();
        var cancellation = new CancellationTokenSource();
        _exclusiveCancellation = cancellation;
        // An action cancelled before Revit runs it is skipped.
        Enqueue(() =>
        {
            if (!cancellation.IsCancellationRequested) action(cancellation.Token);
        });
    }

    public void CancelExclusive()
    {
        _exclusiveCancellation?.Cancel();
    }

    public void Dispose()
    {
        CancelExclusive();
        _externalEvent.Dispose();
    }

    private sealed class QueueHandler : IExternalEventHandler
    {
        public ConcurrentQueue<Action> Actions { get; } = new();

        public void Execute(UIApplication app)
        {
            // Actions enqueued while this runs are run in the same pass.
            while (Actions.TryDequeue(out var action))
            {
                action();
            }
        }

        public string GetName() => nameof(RevitExternalEventDispatcher);
    }
}
