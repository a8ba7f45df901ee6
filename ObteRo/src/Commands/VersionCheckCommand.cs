/*
 * Shows the add-in assembly's informational version in a Revit task dialog, or "unknown" when the
 * attribute is absent; it reads no document and returns Succeeded.
 */
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ObteRo.Commands;

[Transaction(TransactionMode.Manual)]
public class VersionCheckCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var assembly = Assembly.GetExecutingAssembly();
        var infoVer = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                         ?.InformationalVersion
                      ?? "unknown";
        TaskDialog.Show("VersionCheck", $"Version({infoVer})");
        return Result.Succeeded;
    }
}
