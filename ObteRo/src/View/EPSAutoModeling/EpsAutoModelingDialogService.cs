/*
 * Shows notices and confirmations for the EPS auto-modeling screen. ShowNotification and
 * ShowOwnedNotification both run their work through the injected dispatcher. ShowNotification uses
 * a Revit TaskDialog. ShowOwnedNotification uses a WPF MessageBox parented to a window, which it
 * first makes visible, restores from minimized and activates. Confirm uses neither the dispatcher
 * nor an owner and runs on the calling thread. In both notification methods, a level other than
 * Information, Warning or Error gets no icon.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.View.EPSAutoModeling
{
    /// <summary>
    /// EPSオートモデリング画面の通知と確認ダイアログを表示する部品。
    /// </summary>
    internal sealed class EpsAutoModelingDialogService
    {
        /// <summary>
        /// Used by the two notification methods only, so they can be called from any thread;
        /// Confirm does not go through it.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        /// <param name="dispatcher">UIスレッドのディスパッチャー。</param>
        public EpsAutoModelingDialogService(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        /// <summary>
        /// Revit標準の通知ダイアログをUIスレッドで表示する。
        /// </summary>
        /// <param name="notification">表示する通知。</param>
        public void ShowNotification(EpsAutoModelingNotification notification)
        {
            ArgumentNullException.ThrowIfNull(notification);

            // Invoke is synchronous, so the caller waits until the delegate finishes, including
            // the time the modal TaskDialog stays open.
            _dispatcher.Invoke(() =>
            {
                var revitIcon = notification.Level switch
                {
                    EpsAutoModelingNotificationLevel.Information => TaskDialogIcon.TaskDialogIconInformation,
                    EpsAutoModelingNotificationLevel.Warning => TaskDialogIcon.TaskDialogIconWarning,
                    EpsAutoModelingNotificationLevel.Error => TaskDialogIcon.TaskDialogIconError,
                    _ => TaskDialogIcon.TaskDialogIconNone
                };

                // The notification title becomes the dialog caption, and the message becomes the
                // main content under the mapped icon, with only an OK button.
                var dialog = new TaskDialog(notification.Title)
                {
                    MainContent = notification.Message,
                    MainIcon = revitIcon,
                    CommonButtons = TaskDialogCommonButtons.Ok
                };
                dialog.Show();
            });
        }

        /// <summary>
        /// オーナーウィンドウを表示・前面化したうえで、そのウィンドウを親として通知を表示する。
        /// </summary>
        /// <param name="owner">通知表示時にオーナーとして使うウィンドウ。</param>
        /// <param name="notification">表示する通知。</param>
        /// <exception cref="ArgumentNullException">ownerまたはnotificationがnullの場合。</exception>
        public void ShowOwnedNotification(Window owner, EpsAutoModelingNotification notification)
        {
            ArgumentNullException.ThrowIfNull(owner);
            ArgumentNullException.ThrowIfNull(notification);

            _dispatcher.Invoke(() =>
            {
                var icon = notification.Level switch
                {
                    EpsAutoModelingNotificationLevel.Information => MessageBoxImage.Information,
                    EpsAutoModelingNotificationLevel.Warning => MessageBoxImage.Warning,
                    EpsAutoModelingNotificationLevel.Error => MessageBoxImage.Error,
                    _ => MessageBoxImage.None
                };

                // The owner is shown if hidden and restored if minimized, so the message box has a
                // visible parent. It is then activated and focused, so the box opens in front of
                // it.
                if (!owner.IsVisible)
                {
                    owner.Show();
                }

                if (owner.WindowState == WindowState.Minimized)
                {
                    owner.WindowState = WindowState.Normal;
                }

                owner.Activate();
                owner.Focus();
                // Uses the owner overload, so the message box is modal to that window.
                MessageBox.Show(owner, notification.Message, notification.Title, MessageBoxButton.OK, icon);
            });
        }

        /// <summary>
        /// 破壊的な操作を続行するか確認する。
        /// </summary>
        /// <param name="message">確認メッセージ。</param>
        /// <param name="title">確認画面の見出し。</param>
        /// <returns>続行する場合は true。</returns>
        public bool Confirm(string message, string title)
        {
            // Only OK returns true; Cancel, or closing the box, gives false.
            return MessageBox.Show(
                message,
                title,
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) == MessageBoxResult.OK;
        }
    }
}
