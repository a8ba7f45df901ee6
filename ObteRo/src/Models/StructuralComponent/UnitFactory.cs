/*
 * Places a unit family instance between two joiners and orients it by rotating the instance in the
 * active document. The joiner pair's HL/VL types decide between a straight VZ/HZ unit and an HLVL
 * elbow. Straight units go through three rotations: primary axis, secondary direction, then a
 * half-turn check against the previous joiner. Elbows are tried in four variants, and each one
 * that fails its connector-position check is deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ObteRo.Extensions;
using ObteRo.Utils;

namespace ObteRo.Models.StructuralComponent;

internal class UnitFactory
{
    /// <summary>
    /// Straight pairs go to CreateVZHZ and mixed pairs to CreateHLVL; any other computed type
    /// throws.
    /// </summary>
    public Unit Create(Dictionary<string, FamilySymbol> familySymbols, Joiner previousJoiner, Joiner newestJoiner, XYZ selectedPoint)
    {
        var type = CaluculateType(previousJoiner, newestJoiner);
        if (type.Equals(Unit.Type.HZ) || type.Equals(Unit.Type.VZ))
            return CreateVZHZ(type, familySymbols, previousJoiner, newestJoiner, selectedPoint);

        if (type.Equals(Unit.Type.HLVLR) || type.Equals(Unit.Type.HLVLL))
            return CreateHLVL(familySymbols, previousJoiner, newestJoiner, selectedPoint);

        throw new InvalidOperationException("ユニットタイプの特定に失敗しました");
    }

    /// <summary>
    /// Maps a family type name to the enum; any unrecognised name becomes OTHER rather than
    /// throwing.
    /// </summary>
    public Unit.Type GetUnitType(string typeName) => typeName switch
    {
        "HLVLUR" => Unit.Type.HLVLR,
        "HLVLUL" => Unit.Type.HLVLL,
        "VZU" => Unit.Type.VZ,
        "HZU" => Unit.Type.HZ,
        _ => Unit.Type.OTHER,
    };

    /// <summary>
    /// VL+VL gives VZ, HL+HL gives HZ, and a mixed pair gives HLVLL. HLVLR never comes from here,
    /// because CreateHLVL chooses between left and right itself. Any other joiner type throws.
    /// </summary>
    private Unit.Type CaluculateType(Joiner previousJoiner, Joiner newestJoiner)
    {
        var previousType = previousJoiner.JoinerType;
        var newestType = newestJoiner.JoinerType;
       
        if (previousType == Joiner.Type.VL && newestType == Joiner.Type.VL)
            return Unit.Type.VZ;

        if (previousType == Joiner.Type.HL && newestType == Joiner.Type.HL)
            return Unit.Type.HZ;

        if ((previousType == Joiner.Type.HL && newestType == Joiner.Type.VL) ||
            (previousType == Joiner.Type.VL && newestType == Joiner.Type.HL))
            return Unit.Type.HLVLL;

        throw new InvalidOperationException("ユニットタイプが特定できません");
    }

    private Unit CreateVZHZ(Unit.Type unitType, Dictionary<string, FamilySymbol> familySymbols, Joiner previousJoiner, Joiner newestJoiner, XYZ selectedPoint)
    {
        // The symbol is looked up by the enum name, for example "VZ". A missing key throws from
        // the dictionary indexer.
        var familySymbol = familySymbols[unitType.ToString()];
        if (!familySymbol.IsActive) familySymbol.Activate();

        // The unit sits midway between the joiners and spans their distance. For example, joiners
        // at (0,0,0) and (4,0,0) give center (2,0,0) and length 4.
        var center = (previousJoiner.Position + newestJoiner.Position) / 2;
        var length = previousJoiner.Position.DistanceTo(newestJoiner.Position);

        var instance = CreateInstance(familySymbol, center, length);
        var connectors = instance.MEPModel.ConnectorManager.Connectors;
        // First throws if the family has no connector flagged primary, or none flagged
        // non-primary.
        var primaryConnector = connectors.Cast<Connector>().First(c => c.GetMEPConnectorInfo().IsPrimary);
        var secondaryConnector = connectors.Cast<Connector>().First(c => !c.GetMEPConnectorInfo().IsPrimary);

        var unit = new Unit(unitType, center, instance, primaryConnector, secondaryConnector);

        // The newest joiner's position acts as the start point and selectedPoint as the end point
        // of the secondary target direction.
        RotateVZHZ(unit, previousJoiner, newestJoiner.Position, selectedPoint);

        return unit;
    }

    /// <summary>
    /// Every variant is placed at the previous joiner's position, and the first one that passes
    /// validation is returned. The order is left, left swapped, right, right swapped.
    /// </summary>
    private Unit CreateHLVL(Dictionary<string, FamilySymbol> familySymbols, Joiner previousJoiner, Joiner newestJoiner, XYZ selectedPoint)
    {
        var center = previousJoiner.Position;
        var length = center.DistanceTo(newestJoiner.Position);

        var configs = new[]
        {
            (Type: Unit.Type.HLVLL, Swap: false),
            (Type: Unit.Type.HLVLL, Swap: true),
            (Type: Unit.Type.HLVLR, Swap: false),
            (Type: Unit.Type.HLVLR, Swap: true)
        };

        foreach (var (type, swap) in configs)
        {
            var familySymbol = familySymbols[type.ToString()];
            if (!familySymbol.IsActive) familySymbol.Activate();

            var instance = CreateInstance(familySymbol, center, length);
            var connectors = instance.MEPModel.ConnectorManager.Connectors;
            // For HLVLL the family's primary connector becomes the unit's primary. For HLVLR the
            // roles are reversed, so the non-primary connector leads.
            var primaryConnector = connectors.Cast<Connector>().First(c => c.GetMEPConnectorInfo().IsPrimary == (type == Unit.Type.HLVLL));
            var secondaryConnector = connectors.Cast<Connector>().First(c => c.GetMEPConnectorInfo().IsPrimary != (type == Unit.Type.HLVLL));

            var unit = new Unit(type, center, instance, primaryConnector, secondaryConnector);
            if (swap)
                unit = unit.SwapConnectors(newestJoiner.Position);

            var unitOriented = RotateHLVL(unit, previousJoiner, newestJoiner, newestJoiner.Position, selectedPoint);
            var secondary = unitOriented.SecondaryConnector.Origin;
            var primary = unitOriented.PrimaryConnector.Origin;

            var primaryDir = unitOriented.PrimaryConnector.CoordinateSystem.BasisX.Normalize();
            var previousDir = previousJoiner.PrimaryConnector.CoordinateSystem.BasisX.Normalize();
            var dot = primaryDir.DotProduct(previousDir);
            // The check accepts a candidate only if its primary BasisX is not perpendicular to the
            // previous joiner's BasisX (dot 0 is rejected). Both connector origins must also lie
            // within 0.5 of the matching joiner connectors.
            if (dot is > 1e-6 or < -1e-6 &&
                secondary.DistanceTo(newestJoiner.SecondaryConnector.Origin) < 0.5 &&
                primary.DistanceTo(previousJoiner.PrimaryConnector.Origin) < 0.5)
            {
                return unitOriented;
            }
            // Rejected candidates are removed from the document before the next variant is tried.
            RevitApi.Doc.Delete(instance.Id);
        }

        // Reached only when none of the four variants passes.
        throw new InvalidOperationException("HLVL の回転／検証に失敗しました。");
    }

    private FamilyInstance CreateInstance(FamilySymbol familySymbol, XYZ point, double length)
    {
        // The Length2 parameter is set right after placement, before any rotation.
        var instance = RevitApi.Doc.Create.NewFamilyInstance(point, familySymbol, StructuralType.NonStructural);
        instance.SetNumericParameter("Length2", length);
        return instance;
    }

    private void RotateVZHZ(
        Unit unit,
        Joiner previousJoiner,
        XYZ previousSelectedPoint,
        XYZ newestSelectedPoint)
    {
        // First turns the unit so its primary axis matches the previous joiner's primary BasisZ.
        RotatePrimaryConnector(unit, previousJoiner.PrimaryConnector.CoordinateSystem.BasisZ);

        var targetDirection = (newestSelectedPoint - previousSelectedPoint).Normalize();
        var rotationAxis = unit.PrimaryConnector.CoordinateSystem.BasisZ.Normalize();
        // Then spins the unit about that aligned axis so the secondary connector faces the target
        // direction.
        RotateSecondaryConnector(unit, targetDirection, rotationAxis);

        var previousPrimaryConnector = previousJoiner.PrimaryConnector.Origin;
        var directionY = previousJoiner.PrimaryConnector.CoordinateSystem.BasisY.Normalize();
        // Finally picks the half-turn that brings the primary connector nearest the previous
        // joiner's primary connector.
        RotateTertiaryConnector(unit, previousPrimaryConnector, directionY);
    }

    /// <summary>
    /// Applies only the first two straight-unit rotations; the caller validates the result instead
    /// of running the half-turn test.
    /// </summary>
    private Unit RotateHLVL(
        Unit unit,
        Joiner previousJoiner,
        Joiner newestJoiner,
        XYZ previousSelectedPoint,
        XYZ newestSelectedPoint)
    {
        RotatePrimaryConnector(unit, previousJoiner.PrimaryConnector.CoordinateSystem.BasisZ);

        var targetDirection = (newestSelectedPoint - previousSelectedPoint).Normalize();
        var rotationAxis = unit.PrimaryConnector.CoordinateSystem.BasisZ.Normalize();
        RotateSecondaryConnector(unit, targetDirection, rotationAxis);
        return unit;
    }

    private void RotatePrimaryConnector(Unit unit, XYZ targetDirection)
    {
        var connectorDirection = unit.PrimaryConnector.CoordinateSystem.BasisZ;
        var angle = connectorDirection.AngleTo(targetDirection);
        // AngleTo gives 0 to π, so a near-zero angle means the axes already match.
        if (angle.IsAlmostEqualTo(0)) return;

        var axis = GetPrimaryConnectorRotationAxis(connectorDirection, targetDirection, angle);
        ApplyRotation(unit, axis, angle);
    }

    private void RotateSecondaryConnector(Unit unit, XYZ targetDirection, XYZ rotationAxis)
    {
        var connectorDirection = unit.SecondaryConnector.CoordinateSystem.BasisZ.Normalize();
        var angle = connectorDirection.AngleTo(targetDirection);
        if (angle.IsAlmostEqualTo(0)) return;

        var cross = connectorDirection.CrossProduct(targetDirection);
        // AngleTo carries no sign. When the cross product points against the rotation axis, the
        // angle is negated so the turn goes the right way.
        if (rotationAxis.DotProduct(cross) < 0)
            angle = -angle;

        ApplyRotation(unit, rotationAxis, angle);
    }

    private void RotateTertiaryConnector(
        Unit unit,
        XYZ previousPrimaryConnectorPosition,
        XYZ targetDirection)
    {
        var primaryAxis = unit.PrimaryConnector.CoordinateSystem.BasisZ.Normalize();
        var constBasisY = unit.PrimaryConnector.CoordinateSystem.BasisY.Normalize();
        // Uses a signed angle that aligns the primary BasisY with the target. Sign is decided as
        // in RotateSecondaryConnector.
        var angle = constBasisY.AngleTo(targetDirection);
        var cross = constBasisY.CrossProduct(targetDirection);
        if (primaryAxis.DotProduct(cross) < 0)
            angle = -angle;
        ApplyRotation(unit, primaryAxis, angle);

        // Each trial rotation, at angle and at angle plus π, is undone after the primary origin is
        // read. The unit therefore starts unrotated before the final turn.
        var point1 = unit.PrimaryConnector.Origin;
        ApplyRotation(unit, primaryAxis, -angle);
        ApplyRotation(unit, primaryAxis, angle + Math.PI);
        var point2 = unit.PrimaryConnector.Origin;
        ApplyRotation(unit, primaryAxis, -(angle + Math.PI));

        var distance1 = point1.DistanceTo(previousPrimaryConnectorPosition);
        var distance2 = point2.DistanceTo(previousPrimaryConnectorPosition);
        // Keeps whichever trial put the primary connector closer to the previous joiner's primary
        // position.
        var adjustAngle = distance1 < distance2 ? angle : angle + Math.PI;
        ApplyRotation(unit, primaryAxis, adjustAngle);
    }

    private void ApplyRotation(Unit unit, XYZ rotationAxis, double angle)
    {
        // A zero axis or zero angle is skipped; Line.CreateBound cannot build a line with no
        // length.
        if (rotationAxis.IsZeroLength() || angle.IsAlmostEqualTo(0)) return;

        // The pivot line passes through unit.Position, parallel to rotationAxis.
        var rotationLine = Line.CreateBound(unit.Position, unit.Position + rotationAxis);
        unit.FamilyInstance.Location.Rotate(rotationLine, angle);
    }

    private XYZ GetPrimaryConnectorRotationAxis(XYZ connectorDirection, XYZ targetDirection, double angle)
    {
        // At π the two directions are opposite and their cross product is zero. The first world
        // axis not nearly parallel (|dot| ≤ 0.99) is used instead. For example, direction (0,0,1)
        // with BasisX gives axis (0,1,0).
        if (angle.IsAlmostEqualTo(Math.PI))
        {
            List<XYZ> candidateAxes = [XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ];
            foreach (var axis in candidateAxes)
            {
                if (Math.Abs(connectorDirection.DotProduct(axis)) <= 0.99)
                    return connectorDirection.CrossProduct(axis).Normalize();
            }
            throw new InvalidOperationException("適切な回転軸が見つかりませんでした。");
        }

        // Otherwise the axis is perpendicular to both directions, so turning by angle carries one
        // direction onto the other.
        return connectorDirection.CrossProduct(targetDirection).Normalize();
    }
}
