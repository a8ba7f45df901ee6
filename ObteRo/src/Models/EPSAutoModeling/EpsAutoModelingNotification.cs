namespace ObteRo.Models.EPSAutoModeling;

/// <summary>
/// 自動作図ウィンドウにユーザへ表示する通知です。これは Revit 要素ではありません。
/// </summary>
public sealed record EpsAutoModelingNotification(
    EpsAutoModelingNotificationLevel Level,
    string Title,
    string Message);
