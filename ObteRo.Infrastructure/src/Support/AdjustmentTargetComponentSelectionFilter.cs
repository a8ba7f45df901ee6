/*
 * Selection filter for picking adjustment targets: it accepts only elements in the cable tray
 * fitting category, and it accepts any non-null reference.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace ObteRo.Infrastructure.Support;

internal sealed class AdjustmentTargetComponentSelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element? element)
    {
        if (element is null)
        {
            return false;
        }

        // An element with no category gives null here, which is never equal to the category value,
        // so it is rejected.
        if (element.Category?.Id.Value != (long)BuiltInCategory.OST_CableTrayFitting)
        {
            return false;
        }

        return true;
    }

    public bool AllowReference(Reference? reference, XYZ? position)
    {
        return reference is not null;
    }
}
