/*
 * Rotates Revit elements as an external event by handing the shared rotate executor a command
 * name, the cable tray fitting category and two callbacks. The callbacks read SelectedAngle only
 * when the executor calls them, so the property must be set before the event is raised.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Commands;
using System;

namespace ObteRo.Services.Rotate;

public class ConnectorRotateHandler : IExternalEventHandler
{
    private const string CommandName = "回転(コネクタ)";

    public RotateAngleKind SelectedAngle { get; set; }
    public event Action? SessionEnded;

    public void Execute(UIApplication app)
    {
        try
        {
            RotateCommandExecutor.Execute(
                app,
                CommandName,
                ResolveAngleRadians,
                ResolveAxis,
                BuiltInCategory.OST_CableTrayFitting);
        }
        finally
        {
            // Raised in finally, so listeners learn the session ended even when the executor
            // throws.
            SessionEnded?.Invoke();
        }
    }

    private double ResolveAngleRadians()
    {
        // Deg180 gives π; every other value gives a quarter turn of π/2.
        return SelectedAngle == RotateAngleKind.Deg180 ? Math.PI : Math.PI / 2.0;
    }

    private RotationAxisResolution ResolveAxis(BD bd, Element elem, XYZ pickedPoint)
    {
        // The selected angle is also passed on, so the connector axis can depend on it.
        return RotateCommandAxisResolvers.ResolveConnectorAxisWithElements(
            bd,
            elem,
            pickedPoint,
            SelectedAngle);
    }

    public string GetName() => CommandName;
}
