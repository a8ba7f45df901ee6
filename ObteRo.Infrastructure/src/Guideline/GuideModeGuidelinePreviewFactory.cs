/*
 * Builds a translucent rectangular bar along a segment to preview a guideline in the active view.
 * Create rejects segments that are practically zero length. BuildShape then asks the domain
 * service for two cross-section axes from the segment direction and the optional reference
 * direction and plane normal. It draws a rectangle of the requested width and thickness centred on
 * the start point and extrudes it to the end point. The base class turns the solid into a Generic
 * Model DirectShape and applies grey outline and blue fill overrides.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.Guideline;
using ObteRo.Infrastructure.Geometry;

namespace ObteRo.Infrastructure.Guideline;

internal sealed class GuideModeGuidelinePreviewFactory : GuidelineDirectShapeFactoryBase
{
    private readonly GuidelineCrossSectionAxisDomainService _crossSectionAxisDomainService;

    public GuideModeGuidelinePreviewFactory(Document document) : base(document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _crossSectionAxisDomainService = new GuidelineCrossSectionAxisDomainService();
    }

    public ElementId Create(
        XYZ startPoint,
        XYZ endPoint,
        double previewWidthMillimeters,
        double previewThicknessMillimeters,
        XYZ? referenceDirection,
        XYZ? referencePlaneNormal)
    {
        ArgumentNullException.ThrowIfNull(startPoint);
        ArgumentNullException.ThrowIfNull(endPoint);

        var dir = endPoint - startPoint;
        // The check is in Revit internal units (feet); when it fails, nothing is created and
        // callers get InvalidElementId, which they must check before using the id.
        if (dir.GetLength() < 1e-9)
        {
            return ElementId.InvalidElementId;
        }

        // A unit vector is passed on, because the extrusion length is supplied separately as the
        // segment distance.
        var directionUnit = dir.Normalize();

        var geom = BuildShape(
            startPoint,
            endPoint,
            directionUnit,
            previewWidthMillimeters,
            previewThicknessMillimeters,
            referenceDirection,
            referencePlaneNormal);
        var direct = CreateDirectShape(geom);

        ApplyOverrides(
            direct.Id,
            new Color(160, 160, 160),   // outline
            new Color(80, 140, 255),    // fill
            65); // 65% transparency

        return direct.Id;
    }

    private IList<GeometryObject> BuildShape(
        XYZ startPoint,
        XYZ endPoint,
        XYZ direction,
        double previewWidthMillimeters,
        double previewThicknessMillimeters,
        XYZ? referenceDirection,
        XYZ? referencePlaneNormal)
    {
        // Right gives the width axis and Up gives the thickness axis of the cross-section; the
        // optional reference vectors are converted only when present.
        var axes = _crossSectionAxisDomainService.Resolve(
            direction.ToDirectionValueObject(),
            referenceDirection?.ToDirectionValueObject(),
            referencePlaneNormal?.ToDirectionValueObject());

        var width = axes.Right.ToXYZ();
        var thickness = axes.Up.ToXYZ();

        // Millimetres are converted to feet and halved so the rectangle is centred on the axis;
        // for example, a 100 mm width gives about 0.328 ft, so halfW is about 0.164 ft on each
        // side.
        var halfW = UnitUtils.ConvertToInternalUnits(previewWidthMillimeters, UnitTypeId.Millimeters) / 2.0;
        var halfT = UnitUtils.ConvertToInternalUnits(previewThicknessMillimeters, UnitTypeId.Millimeters) / 2.0;

        // ベースの矩形（startPoint を基準）
        var p1 = startPoint - width * halfW - thickness * halfT;
        var p2 = startPoint + width * halfW - thickness * halfT;
        var p3 = startPoint + width * halfW + thickness * halfT;
        var p4 = startPoint - width * halfW + thickness * halfT;

        // The four lines join end to start in the order p1, p2, p3, p4, p1, forming the closed
        // loop that the extrusion needs.
        var loop = new CurveLoop();
        loop.Append(Line.CreateBound(p1, p2));
        loop.Append(Line.CreateBound(p2, p3));
        loop.Append(Line.CreateBound(p3, p4));
        loop.Append(Line.CreateBound(p4, p1));

        // Extruding by the segment length along the unit direction ends the solid at endPoint; for
        // example, a start of (0,0,0) and an end of (0,0,10) give a 10 ft bar along +Z.
        var height = startPoint.DistanceTo(endPoint);
        Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry([loop], direction, height);

        return new GeometryObject[] { solid };
    }
}
