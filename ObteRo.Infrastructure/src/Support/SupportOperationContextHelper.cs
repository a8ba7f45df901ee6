/*
 * Supports the operations on a selected support with two lookups. One maps a support's shape code
 * to an operation type and rejects any other code. The other gathers the bounding boxes of the
 * cable tray fittings that currently sit along the support's horizontal steel.
 */
using ObteRo.Domain.Support;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;
using RevitDocument = Autodesk.Revit.DB.Document;
using RevitFamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using RevitFilteredElementCollector = Autodesk.Revit.DB.FilteredElementCollector;

namespace ObteRo.Infrastructure.Support;

internal static class SupportOperationContextHelper
{
    private const string ShapeCodeSeismicCeiling = "SS02";
    private const string ShapeCodeHanger = "SH01";

    /// <summary>
    /// The comparison ignores case, so "sh01" also resolves to Hanger. Codes that match neither
    /// constant, including null and empty ones, throw.
    /// </summary>
    internal static SupportOperationTargetTypeEnum ResolveOperationType(string shapeCode)
    {
        if (string.Equals(shapeCode, ShapeCodeSeismicCeiling, StringComparison.OrdinalIgnoreCase))
        {
            return SupportOperationTargetTypeEnum.SeismicCeiling;
        }

        if (string.Equals(shapeCode, ShapeCodeHanger, StringComparison.OrdinalIgnoreCase))
        {
            return SupportOperationTargetTypeEnum.Hanger;
        }

        throw new InvalidOperationException(
            $"この支持材は操作に対応していません（形状コード: {shapeCode}）。SH01 または SS02 の支持材を選択してください。");
    }
    /// <summary>
    /// Scans every cable tray fitting family instance in the whole document. There is no spatial
    /// prefilter, so the cost grows with the model size.
    /// </summary>
    internal static IReadOnlyList<AxisAlignedBoundingBoxValueObject> FindCurrentSupportedComponentBoundingBoxes(
        RevitDocument document,
        AxisAlignedBoundingBoxValueObject steelBoundingBox,
        PositionValueObject supportPosition,
        DirectionValueObject horizontalSteelDirection,
        double currentSteelLengthFt)
    {
        // Half the steel length is the reach on each side of the support position. A 4 ft steel,
        // for example, keeps only fittings whose projected center lies within 2 ft of the support.
        var halfSteelLengthFt = currentSteelLengthFt / 2d;
        var componentBoundingBoxes = new List<AxisAlignedBoundingBoxValueObject>();
        foreach (var cableTrayJoint in new RevitFilteredElementCollector(document)
                     .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_CableTrayFitting)
                     .OfClass(typeof(RevitFamilyInstance))
                     .Cast<RevitFamilyInstance>())
        {
            var jointBoundingBox = ElementBoundingBoxHelper.TryGetAxisAlignedBoundingBox(cableTrayJoint);
            // Fittings with no obtainable bounding box are skipped rather than failing the search.
            if (jointBoundingBox is null)
            {
                continue;
            }

            // A fitting is kept only if two checks pass. Its box must overlap the steel box across
            // the steel direction, within a 1e-6 tolerance, and its center must fall within half
            // the steel length along that direction.
            if (!steelBoundingBox.IntersectsPerpendicularProjection(jointBoundingBox, horizontalSteelDirection, 1e-6, 1e-6)
                || !jointBoundingBox.IsCenterProjectionWithinDistance(
                    supportPosition,
                    horizontalSteelDirection,
                    halfSteelLengthFt))
            {
                continue;
            }

            componentBoundingBoxes.Add(jointBoundingBox);
        }

        // An empty result is treated as an error, so callers always receive at least one box.
        if (componentBoundingBoxes.Count == 0)
        {
            throw new InvalidOperationException("支持材の横鋼材方向にケーブルラック継手が見つかりませんでした。現在支持している構成部材を取得できません。");
        }

        return componentBoundingBoxes;
    }
}
