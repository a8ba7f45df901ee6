/*
 * Runs the shared rotate executor as a Revit external event with a fixed angle of π/2 and an axis
 * callback. That callback builds a world-axis resolver from SelectedAxis each time it is invoked,
 * so the axis is read at call time.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Commands;
using System;

namespace ObteRo.Services.Rotate;

public class RotateHandler : IExternalEventHandler
{
    private const string CommandName = "90°回転(XYZ軸)";

    public RotateAxisKind SelectedAxis { get; set; }
    public event Action? SessionEnded;

    public void Execute(UIApplication app)
    {
        try
        {
            RotateCommandExecutor.Execute(
                uiapp: app,
                commandName: CommandName,
                resolveAngleRadians: () => Math.PI / 2.0,
                resolveAxis: ResolveAxis);
        }
        finally
        {
            // Runs in finally, so the session-ended notice fires even if the executor throws.
            SessionEnded?.Invoke();
        }
    }

    private RotationAxisResolution ResolveAxis(BD bd, Element elem, XYZ pickedPoint)
    {
        // A new resolver is built on every call, so a changed SelectedAxis takes effect on the
        // next pick.
        var resolver = RotateCommandAxisResolvers.CreateWorldAxisResolver(SelectedAxis);
        return resolver(bd, elem, pickedPoint);
    }

    public string GetName() => CommandName;
}
