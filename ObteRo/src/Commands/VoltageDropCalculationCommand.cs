/*
 * Opens the voltage drop calculation dialog inside a Revit transaction group on RevitApi.Doc; the
 * class requires UserRank.Contractor through its CommandAuthorization attribute.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Domain.Auth;
using ObteRo.Utils;
using ObteRo.View.VoltageDropCalculation;

namespace ObteRo.Commands;

/// <summary>
///     配線の電圧降下計算
/// </summary>
[Transaction(TransactionMode.Manual)]
[CommandAuthorization(UserRank.Contractor)]
public class VoltageDropCalculationCommand : AuthorizedExternalCommandBase
{
    /// <summary>
    ///     実行
    /// </summary>
    protected override Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (var tx = new TransactionGroup(RevitApi.Doc, "VoltageDropCalculationCommand"))
        {
            tx.Start();

            // A null view returns Cancelled without committing the group.
            var view = VoltageDropCalculationViewFactory.TryCreate();
            if (view == null) return Result.Cancelled;

            view.ShowDialog();
            // The group is committed after the dialog closes, whatever its result.
            tx.Commit();

            return Result.Succeeded;
        }
    }
}
