/*
 * Declares a disposable service that starts modeling from a context. Its three overloads add an
 * optional notification callback, then completion and cancellation callbacks.
 */
using System;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling
{
    public interface IEpsAutoModelingModelingService : IDisposable
    {
        void StartModeling(EpsAutoModelingModelingContext context);

        void StartModeling(
            EpsAutoModelingModelingContext context,
            Action<EpsAutoModelingNotification> notify);

        void StartModeling(
            EpsAutoModelingModelingContext context,
            Action<EpsAutoModelingNotification> notify,
            Action onCompleted,
            Action onCanceled);
    }
}
