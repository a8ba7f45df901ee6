/*
 * Finishes a rotate session's logging by joining the names of all rotated components. It sends
 * error logs in a way that cannot change the command's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Application.Logging;
using ObteRo.Domain.Logging;

namespace ObteRo.Commands;

internal static class RotateCommandLogging
{
    public static void EndCommandWithRotatedComponents(
        SessionLogApplicationService sessionLogService,
        Guid sessionID,
        string commandName,
        CommonLogContextValueObject context,
        IReadOnlyList<(string familyName, string typeName)> rotatedComponents)
    {
        // Names are joined in pick order with duplicates kept, so picks of A, A and B give "A, A,
        // B". With no picks, both values are null rather than empty.
        string? familyUsed = rotatedComponents.Count > 0
            ? string.Join(", ", rotatedComponents.Select(c => c.familyName))
            : null;
        string? typeUsed = rotatedComponents.Count > 0
            ? string.Join(", ", rotatedComponents.Select(c => c.typeName))
            : null;
        sessionLogService.EndCommand(sessionID, commandName, context, familyUsed, typeUsed);
    }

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
            // The send is waited on for at most three seconds. On timeout the task is left running
            // and this returns, and the empty catch absorbs any exception from the wait.
            _ = System.Threading.Tasks.Task.Run(() => sessionLogService.RecordAndFlushErrorAsync(sessionID, context, ex, currentStatus, diagnosticInfo))
                .Wait(TimeSpan.FromSeconds(3));
        }
        catch { /* ログ送信でコマンド本処理の成否を変えない */ }
    }
}
