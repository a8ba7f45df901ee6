/*
 * Finds the point that a world-axis rotation turns about. It uses the element's location point
 * when there is one, and otherwise the center of its model bounding box.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.SelectFilter;
using ObteRo.Utils;

namespace ObteRo.Commands;

internal static class RotateCommandGeometry
{
    public static XYZ GetRotationCenter(Element elem)
    {
        if (elem.Location is LocationPoint locationPoint)
        {
            return locationPoint.Point;
        }

        BoundingBoxXYZ? bbox = elem.get_BoundingBox(null);
        if (bbox is not null)
        {
            return (bbox.Min + bbox.Max) / 2.0;
        }

        throw new InvalidOperationException("部材の中心点を取得できませんでした。");
    }
}
