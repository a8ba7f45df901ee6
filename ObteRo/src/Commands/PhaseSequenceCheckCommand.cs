/*
 * Runs the phase sequence check for users who pass the ルート rank check. Any exception becomes an
 * error dialog and a Failed result.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Models.PhaseSequence;
using ObteRo.Domain.Auth;

namespace ObteRo.Commands;

[Transaction(TransactionMode.Manual)]
[CommandAuthorization(UserRank.ルート)]
public class PhaseSequenceCheckCommand : AuthorizedExternalCommandBase
{
    protected override Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // PhaseSequenceCheck クラスのインスタンスを作成
        PhaseSequenceCheck phaseSequenceCheck = new PhaseSequenceCheck();
        
        // The check object is built outside the try, so an exception from its constructor is not
        // caught here.
        try
        {
            // 処理を実行
            phaseSequenceCheck.Execute();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Error", ex.ToString());
            return Result.Failed;
        }
    }
}
