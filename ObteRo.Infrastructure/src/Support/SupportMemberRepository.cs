/*
 * Sorts the metal members nested in a selected support into the roles TransverseSteel,
 * TransverseMember and JointMember, keyed to their element ids. The support id is resolved to a
 * family instance, and its nested instances are read. Each nested instance's principal direction
 * is taken from its geometry: the longest edge or curve found anywhere in it, with nested geometry
 * instances walked recursively. Only the Z component of that direction is passed to
 * SupportMemberDirectionValueObject, which picks the role. The geometry lookups throw when a
 * nested instance has no geometry or no usable curve, so one such member fails the whole call.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Domain.SupportPart;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Instance;
using RevitDocument = Autodesk.Revit.DB.Document;
using RevitTransform = Autodesk.Revit.DB.Transform;
using RevitFamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using RevitXYZ = Autodesk.Revit.DB.XYZ;

namespace ObteRo.Infrastructure.Support;

/// <summary>
/// Finds SH01 support structure nested metal members from a selected support structure.
/// </summary>
public sealed class SupportMemberRepository : ISupportMemberRepository
{
    private readonly RevitDocument _document;

    public SupportMemberRepository(RevitDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        _document = document;
    }

    /// <summary>
    /// Returns null when the id does not resolve to a family instance or the instance has no nested
    /// family instances. Otherwise all three role keys are present, and any of their lists may be
    /// empty.
    /// </summary>
    public IReadOnlyDictionary<MemberRole, IReadOnlyList<ElementIdValueObject>>? GetMemberElementIds(
        ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        var supportInstance = GetSupportInstance(supportElementId);
        if (supportInstance is null)
        {
            return null;
        }
        var nestedInstances = RevitParameterReader.GetNestedFamilyInstances(supportInstance);
        if (nestedInstances.Count == 0)
        {
            return null;
        }

        return BuildMemberElementIds(nestedInstances);
    }

    private static Dictionary<MemberRole, IReadOnlyList<ElementIdValueObject>> BuildMemberElementIds(
        IReadOnlyList<RevitFamilyInstance> nestedInstances)
    {
        var transverseSteelElementIds = new List<ElementIdValueObject>();
        var transverseMemberElementIds = new List<ElementIdValueObject>();
        var jointMemberElementIds = new List<ElementIdValueObject>();

        // Any role other than TransverseSteel or TransverseMember goes to the joint list, so every
        // nested instance lands in exactly one list.
        for (var index = 0; index < nestedInstances.Count; index++)
        {
            var nestedInstance = nestedInstances[index];
            var elementId = RevitTypeConverter.ToElementIdValueObject(nestedInstance.Id);
            var memberRole = GetMemberRole(nestedInstance);

            if (memberRole == MemberRole.TransverseSteel)
            {
                transverseSteelElementIds.Add(elementId);
                continue;
            }

            if (memberRole == MemberRole.TransverseMember)
            {
                transverseMemberElementIds.Add(elementId);
                continue;
            }

            jointMemberElementIds.Add(elementId);
        }

        return new Dictionary<MemberRole, IReadOnlyList<ElementIdValueObject>>
        {
            [MemberRole.TransverseSteel] = transverseSteelElementIds,
            [MemberRole.TransverseMember] = transverseMemberElementIds,
            [MemberRole.JointMember] = jointMemberElementIds
        };
    }

    private RevitFamilyInstance? GetSupportInstance(ElementIdValueObject supportElementId)
    {
        var revitElementId = RevitTypeConverter.ToElementId(supportElementId);
        var element = _document.GetElement(revitElementId);
        // Elements that are not family instances, and ids with no element, come back as null here,
        // which GetMemberElementIds turns into a null result.
        return element as RevitFamilyInstance;
    }

    private static MemberRole GetMemberRole(RevitFamilyInstance nestedInstance)
    {
        var direction = GetDirectionFromGeometry(nestedInstance);
        // Only the vertical component decides the role. The sign of Z follows the orientation of
        // the chosen edge, so a vertical edge may give +1 or -1.
        var directionValueObject = new SupportMemberDirectionValueObject(direction.Z);
        return directionValueObject.ResolveMemberRole();
    }

    private static RevitXYZ GetDirectionFromGeometry(RevitFamilyInstance nestedInstance)
    {
        var (direction, _) = GetPrincipalDirection(nestedInstance);
        return direction;
    }

    private static DirectionWithLength GetPrincipalDirection(RevitFamilyInstance nestedInstance)
    {
        // Non-visible objects are included and the detail level is Fine, so edges hidden in
        // coarser views still count toward the longest edge. References are not needed because
        // only lengths and directions are read.
        var options = new Autodesk.Revit.DB.Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = true,
            DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine
        };
        var geometryElement = nestedInstance.get_Geometry(options)
            ?? throw new InvalidOperationException("子ファミリのジオメトリを取得できませんでした。");

        // The walk starts from identity because any placement transform is picked up from the
        // GeometryInstance objects found during the recursion.
        var principalDirection = GetPrincipalDirectionFromGeometryElement(geometryElement, RevitTransform.Identity);
        if (principalDirection is null)
        {
            throw new InvalidOperationException("子ファミリの主軸方向を取得できませんでした。");
        }

        return principalDirection.Value;
    }

    private static DirectionWithLength? GetPrincipalDirectionFromGeometryElement(
        Autodesk.Revit.DB.GeometryElement geometryElement,
        RevitTransform transform)
    {
        DirectionWithLength? principalDirection = null;

        foreach (var geometryObject in geometryElement)
        {
            if (geometryObject is Autodesk.Revit.DB.GeometryInstance geometryInstance)
            {
                var symbolGeometry = geometryInstance.GetSymbolGeometry();
                // Composes the accumulated outer transform with this instance's transform. Symbol
                // geometry is in the symbol's own coordinates, so without this the directions
                // would ignore the placement rotation.
                var instanceTransform = transform.Multiply(geometryInstance.Transform);
                var instancePrincipalDirection = GetPrincipalDirectionFromGeometryElement(symbolGeometry, instanceTransform);

                // A sub-instance competes as one candidate, its own longest curve, against the
                // siblings at this level. Overall this picks the single longest curve in the whole
                // tree.
                principalDirection = SelectLongerDirection(principalDirection, instancePrincipalDirection);
                continue;
            }

            var geometryObjectPrincipalDirection = GetDirectionFromGeometryObject(geometryObject, transform);
            principalDirection = SelectLongerDirection(principalDirection, geometryObjectPrincipalDirection);
        }

        return principalDirection;
    }

    private static DirectionWithLength? GetDirectionFromGeometryObject(
        Autodesk.Revit.DB.GeometryObject geometryObject,
        RevitTransform transform)
    {
        // Geometry other than solids and curves, such as points or meshes, yields null and never
        // affects the choice.
        if (geometryObject is Autodesk.Revit.DB.Solid solid)
        {
            // 構造部材は Solid から外形寸法を直接取るのでなく、最長の Edge から主軸を推定する
            DirectionWithLength? solidPrincipalDirection = null;

            foreach (Autodesk.Revit.DB.Edge edge in solid.Edges)
            {
                // Each edge is moved into the outer coordinates before measuring, so the lengths
                // compared across instances all use one frame.
                var edgeCurve = edge.AsCurve().CreateTransformed(transform);
                var edgeDirection = GetDirectionFromCurve(edgeCurve);

                solidPrincipalDirection = SelectLongerDirection(solidPrincipalDirection, edgeDirection);
            }

            return solidPrincipalDirection;
        }

        if (geometryObject is Autodesk.Revit.DB.Curve curve)
        {
            return GetDirectionFromCurve(curve.CreateTransformed(transform));
        }

        return null;
    }


    private static DirectionWithLength? GetDirectionFromCurve(Autodesk.Revit.DB.Curve curve)
    {
        var length = curve.Length;
        // Zero, NaN and infinite lengths are rejected, so degenerate edges can never win the
        // length comparison.
        if (double.IsNaN(length) || double.IsInfinity(length) || length <= 1e-9)
        {
            return null;
        }

        if (curve is Autodesk.Revit.DB.Line line)
        {
            return new DirectionWithLength(
                (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize(),
                length);
        }

        // For arcs and other non-line curves, the chord from start to end stands in for the
        // direction. For example, an arc from (0,0,0) to (0,0,2) gives (0,0,1).
        var start = curve.GetEndPoint(0);
        var directionVector = curve.GetEndPoint(1) - start;
        // A closed curve such as a full circle has a near-zero chord. Its first derivative at the
        // normalized midpoint (parameter 0.5) is used instead.
        if (directionVector.GetLength() <= 1e-9)
        {
            directionVector = curve.ComputeDerivatives(0.5, true).BasisX;
        }

        if (directionVector.GetLength() <= 1e-9)
        {
            return null;
        }

        return new DirectionWithLength(directionVector.Normalize(), length);
    }

    /// <summary>
    /// Null means no candidate yet, so either side wins by being non-null. On equal lengths the
    /// first one is kept, because the comparison is strict.
    /// </summary>
    private static DirectionWithLength? SelectLongerDirection(DirectionWithLength? first, DirectionWithLength? second)
    {
        if (first is null)
        {
            return second;
        }

        if (second is null)
        {
            return first;
        }

        return second.Value.Length > first.Value.Length ? second : first;
    }

    // 寸法ではなく主軸方向だけを扱うための内部値。
    // Length は、最も長い方向を選ぶための比較用の値
    private readonly record struct DirectionWithLength(RevitXYZ Direction, double Length);
}
