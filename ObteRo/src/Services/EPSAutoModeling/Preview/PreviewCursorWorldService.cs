/*
 * Maps the mouse cursor to a world XY point in the active view. The view's screen rectangle and
 * zoom corners are read through reflection, so either signature of the UIView methods works, and
 * the cursor position comes from NativeInput. The cursor's fraction across the window is then
 * applied to the zoom corners. Plan views map that fraction straight onto the corners' X and Y. 3D
 * views cast a ray along the view direction onto a horizontal plane. Every successful result
 * carries Z = 0.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Services.Preview;

namespace ObteRo.Services.EPSAutoModeling.Preview;

internal sealed class PreviewCursorWorldService
{
    private readonly UIDocument _uidoc;
    private readonly Document _doc;
    private readonly NativeInput _input;
    private readonly int _viewMarginPx;
    /// <summary>
    /// Plane height used for 3D views when the caller gives none or passes NaN.
    /// </summary>
    private readonly double _globalLowestZ;

    public PreviewCursorWorldService(UIDocument uidoc, Document doc, NativeInput input, int viewMarginPx, double globalLowestZ)
    {
        _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _input = input ?? throw new ArgumentNullException(nameof(input));
        _viewMarginPx = viewMarginPx;
        _globalLowestZ = globalLowestZ;
    }

    public bool TryGetCursorCenterWorld(out XYZ? centerXY)
    {
        return TryGetCursorCenterWorld(_globalLowestZ, out centerXY);
    }

    public bool TryGetCursorCenterWorld(double planeZ, out XYZ? centerXY)
    {
        centerXY = null;

        var activeView = _doc.ActiveView;
        var uiView = _uidoc.GetOpenUIViews().FirstOrDefault(view => view.ViewId == activeView.Id);
        if (uiView == null) return false;
        if (!TryGetWindowRectangleCompat(uiView, out var left, out var top, out var right, out var bottom)) return false;
        if (!_input.TryGetCursorPos(out var x, out var y)) return false;
        // A cursor up to _viewMarginPx pixels outside the window still counts and is clamped to
        // the edge below, so a point just off the view maps to its border.
        if (x < left - _viewMarginPx || x > right + _viewMarginPx || y < top - _viewMarginPx || y > bottom + _viewMarginPx) return false;

        int clampedX = Math.Clamp(x, left, right);
        int clampedY = Math.Clamp(y, top, bottom);
        if (!TryGetZoomCornersCompat(uiView, out var corner1, out var corner2) || corner1 == null || corner2 == null) return false;

        // Fractions run from 0 to 1, measured from the left and from the bottom; Y is flipped
        // because screen Y grows downward. For example, left 100, right 500 and x 300 give tx =
        // 0.5.
        var tx = (clampedX - left) / (double)(right - left);
        var ty = (bottom - clampedY) / (double)(bottom - top);

        // Plan views ignore planeZ and interpolate directly between the corners' X and Y values.
        if (activeView is ViewPlan)
        {
            var worldX = corner1.X + tx * (corner2.X - corner1.X);
            var worldY = corner1.Y + ty * (corner2.Y - corner1.Y);
            centerXY = new XYZ(worldX, worldY, 0);
            return true;
        }

        if (activeView is View3D view3d)
        {
            var orientation = view3d.GetOrientation();
            var forward = orientation.ForwardDirection.Normalize();
            var up = orientation.UpDirection.Normalize();
            // up × forward gives the screen-right axis. Projecting the corner diagonal onto that
            // axis and onto up, keeping its sign, rebuilds the point under the cursor on the view
            // plane through corner1.
            var rightDir = up.CrossProduct(forward).Normalize();
            var cornerDiff = corner2 - corner1;
            var spanX = Math.Abs(cornerDiff.DotProduct(rightDir));
            var spanY = Math.Abs(cornerDiff.DotProduct(up));
            var signX = Math.Sign(cornerDiff.DotProduct(rightDir));
            var signY = Math.Sign(cornerDiff.DotProduct(up));
            var worldPoint = corner1 + tx * spanX * signX * rightDir + ty * spanY * signY * up;

            // A NaN planeZ falls back to the stored lowest Z, and a NaN stored value falls back to
            // 0.
            var targetPlaneZ = double.IsNaN(planeZ) ? _globalLowestZ : planeZ;
            if (double.IsNaN(targetPlaneZ)) targetPlaneZ = 0;
            if (!RayPlaneIntersectZ(worldPoint, forward, targetPlaneZ, out var hit) || hit == null) return false;
            centerXY = new XYZ(hit.X, hit.Y, 0);
            return true;
        }

        return false;
    }

    private bool RayPlaneIntersectZ(XYZ origin, XYZ direction, double planeZ, out XYZ? hit)
    {
        hit = null;
        if (double.IsNaN(planeZ)) return false;
        const double eps = 1e-9;
        var dirZ = direction.Z;
        if (Math.Abs(dirZ) < eps) return false;
        // Solves origin.Z + t·dir.Z = planeZ; for example, origin Z 10, dir Z -1 and plane 0 give
        // t = 10. Rays parallel to the plane, or meeting it behind the origin (t ≤ 0), fail.
        var t = (planeZ - origin.Z) / dirZ;
        if (t <= 0) return false;
        hit = origin + t * direction;
        return true;
    }

    private bool TryGetWindowRectangleCompat(UIView uiView, out int left, out int top, out int right, out int bottom)
    {
        left = top = right = bottom = 0;

        // First tries a signature with four by-ref ints. Reflection writes the out values back
        // into the parameters array, which is read in left, top, right, bottom order.
        var methodWithOut = typeof(UIView).GetMethod("GetWindowRectangle", new[] { typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int).MakeByRefType() });
        if (methodWithOut != null)
        {
            var parameters = new object?[] { 0, 0, 0, 0 };
            methodWithOut.Invoke(uiView, parameters);
            left = (int)parameters[0]!;
            top = (int)parameters[1]!;
            right = (int)parameters[2]!;
            bottom = (int)parameters[3]!;
            return true;
        }

        // Otherwise calls a parameterless signature and reads Left, Top, Right and Bottom from the
        // returned object. Any missing or unconvertible property fails the whole lookup.
        var method = typeof(UIView).GetMethod("GetWindowRectangle", Type.EmptyTypes);
        if (method == null) return false;
        var result = method.Invoke(uiView, null);
        if (result == null) return false;
        var rectType = result.GetType();
        return TryReadIntProperty(rectType, result, "Left", out left)
               && TryReadIntProperty(rectType, result, "Top", out top)
               && TryReadIntProperty(rectType, result, "Right", out right)
               && TryReadIntProperty(rectType, result, "Bottom", out bottom);
    }

    private bool TryGetZoomCornersCompat(UIView uiView, out XYZ? corner1, out XYZ? corner2)
    {
        corner1 = null;
        corner2 = null;

        var methodWithOut = typeof(UIView).GetMethod("GetZoomCorners", new[] { typeof(XYZ).MakeByRefType(), typeof(XYZ).MakeByRefType() });
        if (methodWithOut != null)
        {
            var parameters = new object?[] { null, null };
            methodWithOut.Invoke(uiView, parameters);
            corner1 = parameters[0] as XYZ;
            corner2 = parameters[1] as XYZ;
            return corner1 != null && corner2 != null;
        }

        var method = typeof(UIView).GetMethod("GetZoomCorners", Type.EmptyTypes);
        if (method == null) return false;
        // The parameterless form must return a list with at least two items; the first two are
        // taken as the corners.
        if (method.Invoke(uiView, null) is not IList corners || corners.Count < 2) return false;
        corner1 = corners[0] as XYZ;
        corner2 = corners[1] as XYZ;
        return corner1 != null && corner2 != null;
    }

    private bool TryReadIntProperty(Type type, object instance, string propertyName, out int value)
    {
        value = 0;
        var property = type.GetProperty(propertyName);
        if (property == null) return false;
        var raw = property.GetValue(instance);
        if (raw == null) return false;

        try
        {
            // Convert.ToInt32 accepts other numeric types, rounding fractional values. Values that
            // cannot convert report failure instead of throwing.
            value = Convert.ToInt32(raw);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
