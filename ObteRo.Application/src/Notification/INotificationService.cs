namespace ObteRo.Application.Notification;

/// <summary>
/// 利用者へメッセージを通知するサービス。
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// タイトルとメッセージを表示する。
    /// </summary>
    void Show(string title, string message);
}
