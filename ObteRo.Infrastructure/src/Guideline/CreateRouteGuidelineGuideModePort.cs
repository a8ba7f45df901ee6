/*
 * Creates route guidelines in guide mode. It draws each guideline as a preview element through
 * GuideModeGuidelinePreviewFactory, then registers it with the base class through
 * RegisterGuideline. The preview size and orientation are mutable state that the setter methods
 * write and both create methods read. Set them before creating a guideline, and reset them
 * afterwards so later guidelines do not inherit them. Both create paths compute the end point as
 * start plus direction times GuidelineDistance.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.Guideline;
using ObteRo.Domain.Instance;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;
using ObteRo.Infrastructure.StructuralComponent;

namespace ObteRo.Infrastructure.Guideline;

public class CreateRouteGuidelineGuideModePort : CreateRouteGuidelinePortBase, IGuidelinePreviewPort
{
private readonly Document _document;
private readonly GuideModeGuidelinePreviewFactory _previewFactory;
/// <summary>
/// Null means no connector orientation has been supplied. It is passed to the factory unchanged.
/// </summary>
private XYZ? _previewReferenceDirection;
private XYZ? _previewReferencePlaneNormal;
/// <summary>
/// Fallback preview size in millimetres, used when no component supplies a positive width or
/// height.
/// </summary>
private const double DefaultPreviewWidthMillimeters = 80d;
private const double DefaultPreviewHeightMillimeters = 80d;
private double _previewWidthMillimeters = DefaultPreviewWidthMillimeters;
private double _previewHeightMillimeters = DefaultPreviewHeightMillimeters;

public CreateRouteGuidelineGuideModePort(Document document) : base(document)
{
ArgumentNullException.ThrowIfNull(document);
_document = document;
_previewFactory = new GuideModeGuidelinePreviewFactory(document);
}

public void SetPreviewDimensionsFromComponent(ElementIdValueObject componentId)
{
ArgumentNullException.ThrowIfNull(componentId);

// Restoring the defaults first means a missing component, or one that is not a FamilyInstance,
// leaves the default size rather than the previous component's size.
_previewWidthMillimeters = DefaultPreviewWidthMillimeters;
_previewHeightMillimeters = DefaultPreviewHeightMillimeters;

if (_document.GetElement(new ElementId(componentId.Value)) is not FamilyInstance familyInstance)
{
return;
}

var widthMm = BusductDimensionReader.GetWidthMm(familyInstance);
var heightMm = BusductDimensionReader.GetHeightMm(familyInstance);

// Only positive readings replace the default. A null, zero or negative width keeps 80 mm, and the
// same holds for height.
if (widthMm.HasValue && widthMm.Value > 0d)
{
_previewWidthMillimeters = widthMm.Value;
}

if (heightMm.HasValue && heightMm.Value > 0d)
{
_previewHeightMillimeters = heightMm.Value;
}
}

public void SetPreviewOrientation(DirectionValueObject connectorDirection, DirectionValueObject connectorPlaneNormal)
{
ArgumentNullException.ThrowIfNull(connectorDirection);
ArgumentNullException.ThrowIfNull(connectorPlaneNormal);

// Both vectors are normalized so the factory always receives unit vectors, whatever length the
// caller passes.
_previewReferenceDirection = GeometryConverter.ToXYZ(connectorDirection).Normalize();
_previewReferencePlaneNormal = GeometryConverter.ToXYZ(connectorPlaneNormal).Normalize();
}

public void ResetPreviewDimensions()
{
_previewWidthMillimeters = DefaultPreviewWidthMillimeters;
_previewHeightMillimeters = DefaultPreviewHeightMillimeters;
}

public void ResetPreviewOrientation()
{
_previewReferenceDirection = null;
_previewReferencePlaneNormal = null;
}

public override GuidelineEntity CreateNormalGuideline(
PositionValueObject origin,
DirectionValueObject direction)
{
ArgumentNullException.ThrowIfNull(origin);
ArgumentNullException.ThrowIfNull(direction);

var originXyz = GeometryConverter.ToXYZ(origin);
var directionXyz = GeometryConverter.ToXYZ(direction);
// For example, origin (0,0,0) with direction (1,0,0) gives an end at (GuidelineDistance,0,0). A
// longer direction vector stretches the line proportionally.
var endXyz = originXyz + directionXyz * GuidelineDistance;

var elementId = _previewFactory.Create(
originXyz,
endXyz,
_previewWidthMillimeters,
_previewHeightMillimeters,
_previewReferenceDirection,
_previewReferencePlaneNormal);
// The guideline is registered with the caller's domain origin and direction, not with the
// converted XYZ values.
return RegisterGuideline(elementId, origin, direction);
}

public override GuidelineEntity CreateDirectionalGuideline(
PositionValueObject basePoint,
DirectionValueObject lineDirection)
{
ArgumentNullException.ThrowIfNull(basePoint);
ArgumentNullException.ThrowIfNull(lineDirection);

var basePointXyz = GeometryConverter.ToXYZ(basePoint);
var lineDirectionXyz = GeometryConverter.ToXYZ(lineDirection);
// Same end-point rule as the normal guideline: the base point plus the line direction scaled by
// GuidelineDistance.
var endXyz = basePointXyz + lineDirectionXyz * GuidelineDistance;

var elementId = _previewFactory.Create(
basePointXyz,
endXyz,
_previewWidthMillimeters,
_previewHeightMillimeters,
_previewReferenceDirection,
_previewReferencePlaneNormal);
return RegisterGuideline(elementId, basePoint, lineDirection);
}
}
