/*
 * Delivers messages through a caller-supplied callback, storing them while none is available, and
 * turns a failed project-parameter update into a message. Enqueue shows a message at once when
 * given a callback and otherwise queues it. Flush with a callback replays the queue in arrival
 * order, then empties it. The invoker runs its action and sends the exception text, after its
 * fixed message, to the owner's NotifyUpdateError.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace ObteRo.ViewModel.SeismicCheck
{
    internal sealed class NotificationQueue
    {
        private readonly List<PendingNotification> _pendingNotifications =
            new List<PendingNotification>();

        public void Enqueue(
            string message,
            string title,
            MessageBoxImage icon,
            Action<string, string, MessageBoxImage> notifier)
        {
            // A direct call skips the queue, so messages queued earlier stay pending until the
            // next Flush.
            if (notifier != null)
            {
                notifier(message, title, icon);
                return;
            }

            _pendingNotifications.Add(new PendingNotification(message, title, icon));
        }

        public void Flush(Action<string, string, MessageBoxImage> notifier)
        {
            if (notifier == null || _pendingNotifications.Count == 0)
                return;

            foreach (var notification in _pendingNotifications)
            {
                notifier(notification.Message, notification.Title, notification.Icon);
            }

            // The list is cleared only after the loop, so if the notifier throws, every entry
            // stays queued, including ones already shown.
            _pendingNotifications.Clear();
        }
    }

    internal sealed class PendingNotification
    {
        public PendingNotification(string message, string title, MessageBoxImage icon)
        {
            Message = message;
            Title = title;
            Icon = icon;
        }

        public string Message { get; }

        public string Title { get; }

        public MessageBoxImage Icon { get; }
    }

    /// <summary>
    /// ハンドラ例外の通知と異常状態の共通化。
    /// </summary>
    internal sealed class ProjectParameterUpdateInvoker
    {
        private readonly SeismicCheckViewModel _owner;
        private readonly Action _updateAction;
        private readonly string _message;

        public ProjectParameterUpdateInvoker(SeismicCheckViewModel owner, Action updateAction, string message)
        {
            ArgumentNullException.ThrowIfNull(owner);
            ArgumentNullException.ThrowIfNull(updateAction);

            _owner = owner;
            _updateAction = updateAction;
            _message = message;
        }

        public void Invoke()
        {
            try
            {
                _updateAction();
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; for example, a message of "Update failed" and an
                // ex.Message of "bad value" become "Update failed\nbad value".
                _owner.NotifyUpdateError(_message + "\n" + ex.Message);
            }
        }
    }
}
