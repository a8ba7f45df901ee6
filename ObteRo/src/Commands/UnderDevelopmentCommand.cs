using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ObteRo.Commands;

/// <summary>
/// Placeholder shown instead of a rank-gated button when the user's rank has no full access.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class UnderDevelopmentCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        TaskDialog.Show("お知らせ", "この機能は現在開発中です。");
        return Result.Succeeded;
    }
}
