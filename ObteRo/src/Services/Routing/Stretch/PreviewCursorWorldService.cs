/*
 * Converts the screen position of the mouse cursor into model coordinates for the active Revit
 * view. TryGetCursorViewContext is the shared first step: it finds the open UI view for the active
 * view, its window rectangle and the cursor position, and turns these into 0–1 ratios plus the two
 * zoom corners. Callers then map the ratios differently by view kind. Plan views interpolate
 * between the corners, 3D views build a point and direction on the view plane and intersect that
 * ray with a horizontal plane, and other views step along the view's right and up directions. The
 * window and zoom queries go through reflection, so either of two method signatures is accepted.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Services.Preview;

namespace ObteRo.Services.Routing.Stretch;

internal sealed class PreviewCursorWorldService
{
    private const double PointTolerance = 1e-9d;
    private readonly UIDocument _uidoc;
    private readonly Document _doc;
    private readonly NativeInput _input;
    /// <summary>
    /// Number of pixels outside the view window within which the cursor still counts; such a cursor
    /// is clamped to the edge.
    /// </summary>
    private readonly int viewMarginPx;
    /// <summary>
    /// Default plane height for 3D hits when the caller gives no usable plane.
    /// </summary>
    private readonly double globalLowestZ;

    public PreviewCursorWorldService(
        UIDocument uidoc,
        Document doc,
        NativeInput input,
        int viewMarginPx,
        double globalLowestZ)
    {
        _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _input = input ?? throw new ArgumentNullException(nameof(input));
        this.viewMarginPx = viewMarginPx;
        this.globalLowestZ = globalLowestZ;
    }

    public bool TryGetCursorCenterWorld(out XYZ? centerXY)
    {
        return TryGetCursorCenterWorld(globalLowestZ, out centerXY);
    }

    /// <summary>
    /// Returns a point with Z forced to 0 in both plan and 3D views. A plan view ignores planeZ:
    /// with corners (0,0) and (100,50) and ratios 0.25 and 0.5, the result is (25,25,0). In 3D a
    /// NaN planeZ falls back to globalLowestZ, then to 0. Any other kind of view gives false.
    /// </summary>
    public bool TryGetCursorCenterWorld(double planeZ, out XYZ? centerXY)
    {
        centerXY = null;

        if (!TryGetCursorViewContext(out var xRatio, out var yRatio, out var corner1, out var corner2))
        {
            return false;
        }

        if (_doc.ActiveView is ViewPlan)
        {
            var x = corner1!.X + xRatio * (corner2!.X - corner1.X);
            var y = corner1.Y + yRatio * (corner2.Y - corner1.Y);
            centerXY = new XYZ(x, y, 0d);
            return true;
        }

        if (_doc.ActiveView is View3D view3D)
        {
            if (!TryGetView3DPointOnViewPlane(view3D, xRatio, yRatio, corner1!, corner2!, out var origin, out var forward))
            {
                return false;
            }

            var targetPlaneZ = double.IsNaN(planeZ) ? globalLowestZ : planeZ;
            if (double.IsNaN(targetPlaneZ))
            {
                targetPlaneZ = 0d;
            }

            if (!RayPlaneIntersectZ(origin!, forward!, targetPlaneZ, out var hit) || hit is null)
            {
                return false;
            }

            centerXY = new XYZ(hit.X, hit.Y, 0d);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Gives the 3D view's forward direction and a start point on the view plane under the cursor,
    /// without intersecting anything; other views return false.
    /// </summary>
    public bool TryGetCursorRay(out XYZ? origin, out XYZ? direction)
    {
        origin = null;
        direction = null;

        if (_doc.ActiveView is not View3D view3D)
        {
            return false;
        }

        if (!TryGetCursorViewContext(out var xRatio, out var yRatio, out var corner1, out var corner2))
        {
            return false;
        }

        if (!TryGetView3DPointOnViewPlane(view3D, xRatio, yRatio, corner1!, corner2!, out var pointOnViewPlane, out var forward))
        {
            return false;
        }

        origin = pointOnViewPlane;
        direction = forward;
        return true;
    }

    /// <summary>
    /// Serves only views that are neither plan nor 3D. It uses the same corner-and-ratio step as
    /// the 3D case, but with the view's own right and up directions, so the point stays on the view
    /// plane.
    /// </summary>
    public bool TryGetCursorPointOnViewPlane(out XYZ? point)
    {
        point = null;
        if (_doc.ActiveView is ViewPlan or View3D)
        {
            return false;
        }

        if (!TryGetCursorViewContext(out var xRatio, out var yRatio, out var corner1, out var corner2))
        {
            return false;
        }

        var right = _doc.ActiveView.RightDirection.Normalize();
        var up = _doc.ActiveView.UpDirection.Normalize();
        var delta = corner2!.Subtract(corner1!);
        var halfWidth = Math.Abs(delta.DotProduct(right));
        var halfHeight = Math.Abs(delta.DotProduct(up));
        var signX = Math.Sign(delta.DotProduct(right));
        var signY = Math.Sign(delta.DotProduct(up));

        point = corner1!
            .Add(signX * (xRatio * halfWidth) * right)
            .Add(signY * (yRatio * halfHeight) * up);
        return true;
    }

    /// <summary>
    /// Uses the inclusive window rectangle with no margin, so a cursor just outside the window
    /// reports false here even though the ratio path would accept it.
    /// </summary>
    public bool IsCursorOnActiveView()
    {
        if (!TryGetActiveViewRectangle(out var left, out var top, out var right, out var bottom))
        {
            return false;
        }

        if (!_input.TryGetCursorPos(out var x, out var y))
        {
            return false;
        }

        return x >= left
            && x <= right
            && y >= top
            && y <= bottom;
    }

    private bool TryGetCursorViewContext(
        out double xRatio,
        out double yRatio,
        out XYZ? corner1,
        out XYZ? corner2)
    {
        xRatio = 0d;
        yRatio = 0d;
        corner1 = null;
        corner2 = null;

        if (!TryGetActiveUiView(out var uiView) || uiView is null)
        {
            return false;
        }

        if (!TryGetActiveViewRectangle(out var left, out var top, out var right, out var bottom))
        {
            return false;
        }

        if (!_input.TryGetCursorPos(out var mouseX, out var mouseY))
        {
            return false;
        }

        // A cursor beyond the margin fails; one inside the margin is clamped to the edge and maps
        // to a ratio of 0 or 1.
        if (mouseX < left - viewMarginPx
            || mouseX > right + viewMarginPx
            || mouseY < top - viewMarginPx
            || mouseY > bottom + viewMarginPx)
        {
            return false;
        }

        var clampedX = Math.Clamp(mouseX, left, right);
        var clampedY = Math.Clamp(mouseY, top, bottom);

        if (!TryGetZoomCornersCompat(uiView, out var cornerA, out var cornerB) || cornerA is null || cornerB is null)
        {
            return false;
        }

        // Screen Y grows downward, so Y is measured up from the bottom edge. With left 100, right
        // 500, top 50, bottom 350 and cursor (200,110), xRatio is 100/400 = 0.25 and yRatio is
        // 240/300 = 0.8.
        xRatio = (double)(clampedX - left) / (right - left);
        yRatio = (double)(bottom - clampedY) / (bottom - top);
        corner1 = cornerA;
        corner2 = cornerB;
        return true;
    }

    private bool TryGetActiveUiView(out UIView? uiView)
    {
        // Only a view whose id equals the active view's id counts; the result is null when the
        // active view has no open UI view.
        uiView = _uidoc
            .GetOpenUIViews()
            .FirstOrDefault(view => view.ViewId == _doc.ActiveView.Id);

        return uiView is not null;
    }

    private bool TryGetActiveViewRectangle(out int left, out int top, out int right, out int bottom)
    {
        left = top = right = bottom = 0;
        if (!TryGetActiveUiView(out var uiView) || uiView is null)
        {
            return false;
        }

        return TryGetWindowRectangleCompat(uiView, out left, out top, out right, out bottom);
    }

    /// <summary>
    /// right is up crossed with forward. The corner difference is projected on right and up to get
    /// the visible span and its sign, so the corners work in either order. For spans of 40 and 30
    /// with ratios 0.5 and 0.2, the point is corner1 plus 20 along right plus 6 along up. This
    /// method always returns true.
    /// </summary>
    private static bool TryGetView3DPointOnViewPlane(
        View3D view3D,
        double xRatio,
        double yRatio,
        XYZ corner1,
        XYZ corner2,
        out XYZ? pointOnViewPlane,
        out XYZ? forward)
    {
        var orientation = view3D.GetOrientation();
        forward = orientation.ForwardDirection.Normalize();
        var up = orientation.UpDirection.Normalize();
        var right = up.CrossProduct(forward).Normalize();

        var delta = corner2!.Subtract(corner1!);
        var halfWidth = Math.Abs(delta.DotProduct(right));
        var halfHeight = Math.Abs(delta.DotProduct(up));
        var signX = Math.Sign(delta.DotProduct(right));
        var signY = Math.Sign(delta.DotProduct(up));

        pointOnViewPlane = corner1
            .Add(signX * (xRatio * halfWidth) * right)
            .Add(signY * (yRatio * halfHeight) * up);

        return true;
    }

    /// <summary>
    /// Solves origin.Z + t·dz = planeZ. A nearly horizontal direction, or a hit at or behind the
    /// origin (t ≤ 0), fails. For example, origin Z 10 with direction Z −0.5 and plane 0 gives t =
    /// 20.
    /// </summary>
    private bool RayPlaneIntersectZ(XYZ origin, XYZ direction, double planeZ, out XYZ? hit)
    {
        hit = null;
        if (double.IsNaN(planeZ))
        {
            return false;
        }

        var dz = direction.Z;
        if (Math.Abs(dz) < PointTolerance)
        {
            return false;
        }

        var t = (planeZ - origin.Z) / dz;
        if (t <= 0d)
        {
            return false;
        }

        hit = origin + (t * direction);
        return true;
    }

    /// <summary>
    /// Prefers an overload with four by-reference ints, whose results reflection writes back into
    /// args. Otherwise it calls the parameterless overload and reads Left, Top, Right and Bottom
    /// from the returned object, failing if any of them is missing.
    /// </summary>
    private bool TryGetWindowRectangleCompat(UIView uiView, out int left, out int top, out int right, out int bottom)
    {
        left = top = right = bottom = 0;

        var outMethod = typeof(UIView).GetMethod(
            "GetWindowRectangle",
            new[] { typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int).MakeByRefType() });
        if (outMethod is not null)
        {
            var args = new object[] { 0, 0, 0, 0 };
            outMethod.Invoke(uiView, args);
            left = (int)args[0];
            top = (int)args[1];
            right = (int)args[2];
            bottom = (int)args[3];
            return true;
        }

        var structMethod = typeof(UIView).GetMethod("GetWindowRectangle", Type.EmptyTypes);
        if (structMethod is null)
        {
            return false;
        }

        var rect = structMethod.Invoke(uiView, null);
        if (rect is null)
        {
            return false;
        }

        var rectType = rect.GetType();
        return TryReadIntProperty(rectType, rect, "Left", out left)
            && TryReadIntProperty(rectType, rect, "Top", out top)
            && TryReadIntProperty(rectType, rect, "Right", out right)
            && TryReadIntProperty(rectType, rect, "Bottom", out bottom);
    }

    /// <summary>
    /// Uses the same pattern: an overload with two by-reference XYZ values, or else a parameterless
    /// one returning a list whose first two items must both be XYZ.
    /// </summary>
    private bool TryGetZoomCornersCompat(UIView uiView, out XYZ? corner1, out XYZ? corner2)
    {
        corner1 = null;
        corner2 = null;

        var outMethod = typeof(UIView).GetMethod(
            "GetZoomCorners",
            new[] { typeof(XYZ).MakeByRefType(), typeof(XYZ).MakeByRefType() });
        if (outMethod is not null)
        {
            var args = new object[] { null!, null! };
            outMethod.Invoke(uiView, args);
            corner1 = args[0] as XYZ;
            corner2 = args[1] as XYZ;
            return corner1 is not null && corner2 is not null;
        }

        var tupleMethod = typeof(UIView).GetMethod("GetZoomCorners", Type.EmptyTypes);
        if (tupleMethod is null)
        {
            return false;
        }

        if (tupleMethod.Invoke(uiView, null) is not IList tuple || tuple.Count < 2)
        {
            return false;
        }

        corner1 = tuple[0] as XYZ;
        corner2 = tuple[1] as XYZ;
        return corner1 is not null && corner2 is not null;
    }

    /// <summary>
    /// Convert.ToInt32 accepts any convertible numeric value; a missing property, a null value or a
    /// failed conversion gives false.
    /// </summary>
    private bool TryReadIntProperty(Type type, object instance, string propertyName, out int value)
    {
        value = 0;
        var prop = type.GetProperty(propertyName);
        if (prop is null)
        {
            return false;
        }

        var raw = prop.GetValue(instance);
        if (raw is null)
        {
            return false;
        }

        try
        {
            value = Convert.ToInt32(raw);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
