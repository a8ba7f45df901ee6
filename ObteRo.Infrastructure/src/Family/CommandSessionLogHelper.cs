/*
 * Static helpers that pass command-session end logs and error logs to
 * SessionLogApplicationService. They join the components used into single strings and limit how
 * long an error send can block the command.
 */
using ObteRo.Application.Logging;
using ObteRo.Domain.Logging;

namespace ObteRo.Infrastructure.Family;

/// <summary>
/// コマンドセッションの終了ログ・エラーログを記録する共通処理。
/// </summary>
public static class CommandSessionLogHelper
{
   /// <summary>
   /// 使用した部材のファミリ名・タイプ名を選択順に「, 」で連結して終了ログを記録する。
   /// 部材が無い場合は null を渡すため、開始ログも含め何も記録されない。
   /// </summary>
   public static void EndCommandWithComponents(
      SessionLogApplicationService sessionLogService,
      Guid sessionID,
      string commandName,
      CommonLogContextValueObject context,
      IReadOnlyList<(string familyName, string typeName)> components)
   {
      // Example: [("A","x"), ("B","y")] gives familyUsed "A, B" and typeUsed "x, y". The two
      // strings come from the same list, so their entries stay aligned by position.
      string? familyUsed = components.Count > 0
         ? string.Join(", ", components.Select(c => c.familyName))
         : null;
      string? typeUsed = components.Count > 0
         ? string.Join(", ", components.Select(c => c.typeName))
         : null;
      sessionLogService.EndCommand(sessionID, commandName, context, familyUsed, typeUsed);
   }

   /// <summary>
   /// エラーログを送信する。送信は最大3秒待ち、失敗してもコマンドの結果は変えない。
   /// </summary>
   public static void SendErrorLog(
      SessionLogApplicationService sessionLogService,
      CommonLogContextValueObject context,
      Guid sessionID,
      string currentStatus,
      Exception ex,
      string? diagnosticInfo = null)
   {
      try
      {
         // Task.Run moves the async send off the calling thread, and Wait blocks for at most 3
         // seconds. The bool it returns is discarded, so a send that times out keeps running in
         // the background. A failure that completes within the wait surfaces from Wait as an
         // AggregateException, which the catch below swallows.
         _ = Task.Run(() => sessionLogService.RecordAndFlushErrorAsync(sessionID, context, ex, currentStatus, diagnosticInfo))
            .Wait(TimeSpan.FromSeconds(3));
      }
      catch { /* ログ送信でコマンド本処理の成否を変えない */ }
   }
}
