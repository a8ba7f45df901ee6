/*
 * Implements INotificationService by showing each message in a modal Revit TaskDialog with the
 * given title.
 */
using Autodesk.Revit.UI;
using ObteRo.Application.Notification;

namespace ObteRo.Infrastructure.Notification;

/// <summary>
/// TaskDialogで利用者へメッセージを通知するサービス。
/// </summary>
public class NotificationService : INotificationService
{
    public void Show(string title, string message)
    {
        TaskDialog.Show(title, message);
    }
}
