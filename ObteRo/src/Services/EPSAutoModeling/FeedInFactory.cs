/*
 * Places a FEJ family instance at a bus duct joint and fits it to the bus duct's end connector,
 * first deleting the nearest cable tray fitting of the same family within a millimetre tolerance.
 * The new instance is rotated about the vertical axis, its connector is found and moved onto the
 * joint point by the connector service, and the alignment is scored with dot products. For upper
 * ends, a fitting whose up axis does not point upward gets a 180° flip from two mirrors about
 * perpendicular planes, and is then measured again. Problems go into the caller's warnings
 * collection instead of throwing. Every model change here must run inside an open Revit
 * transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Services.EPSAutoModeling
{
    internal sealed class FeedInFactory
    {
        private readonly Document _doc;
        private readonly BusDuctRiserConnectorService _connectorService;
        /// <summary>
        /// Compared with the absolute facing dot product; falling below it only adds a warning, and
        /// the fitting is still returned.
        /// </summary>
        private readonly double _minFacingDot;
        /// <summary>
        /// Kept in millimetres and converted to Revit internal units on each search.
        /// </summary>
        private readonly double _existingFejSearchToleranceMm;

        public FeedInFactory(
            Document doc,
            BusDuctRiserConnectorService connectorService,
            double minFacingDot,
            double existingFejSearchToleranceMm)
        {
            // Only the references are checked; neither numeric threshold is validated.
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _connectorService = connectorService ??
                throw new ArgumentNullException(nameof(connectorService));
            _minFacingDot = minFacingDot;
            _existingFejSearchToleranceMm = existingFejSearchToleranceMm;
        }

        /// <summary>
        /// Returns the placed fitting, or null when the bus duct connector has no direction or the
        /// new fitting's connector can't be found; in the second case the new instance is deleted
        /// first.
        /// </summary>
        public FamilyInstance PlaceFejAndFitToBusDuctEnd(
            XYZ jointPoint,
            FamilySymbol symbol,
            Connector busDuctEndConnector,
            double yawAngleRad,
            ICollection<string> warnings,
            string warningContext,
            bool isUpperEnd,
            bool shouldConnectToBusDuct = true)
        {
            if (!symbol.IsActive)
            {
                // Revit requires an active symbol before NewFamilyInstance, and the regenerate
                // applies the activation.
                symbol.Activate();
                _doc.Regenerate();
            }

            // Removing a nearby match keeps a second fitting from being stacked at the same joint;
            // if the delete fails, only a warning is added and placement goes on.
            var existingFej = FindExistingFejNearPoint(symbol, jointPoint);
            if (existingFej != null)
            {
                SafeDelete(
                    existingFej,
                    warnings,
                    warningContext + ": 既存FEJの削除に失敗しました。");
            }

            var busDuctConnectorDirection =
                busDuctEndConnector.CoordinateSystem.BasisZ;

            // This check runs after the deletion above, so on this null return any previous
            // fitting is already gone.
            if (busDuctConnectorDirection.IsZeroLength())
            {
                warnings.Add(
                    warningContext + ": バスダクト端コネクタの向きが無効です。");
                return null;
            }

            // Mating connectors face each other, so the target is the reverse of the bus duct
            // direction: a bus duct end pointing (0,0,1) gives (0,0,-1).
            var desiredFejConnectorDirection =
                busDuctConnectorDirection.Negate().Normalize();

            var fej = _doc.Create.NewFamilyInstance(
                jointPoint,
                symbol,
                StructuralType.NonStructural);

            // A near-zero yaw skips rotation; otherwise the instance turns about a vertical line
            // through the joint point, and a failure only warns.
            if (Math.Abs(yawAngleRad) > 1.0e-9)
            {
                try
                {
                    var axis = Line.CreateUnbound(jointPoint, XYZ.BasisZ);
                    ElementTransformUtils.RotateElement(
                        _doc,
                        fej.Id,
                        axis,
                        yawAngleRad);
                }
                catch (Exception ex)
                {
                    warnings.Add(
                        warningContext + ": FEJ の Z 軸回転に失敗しました。" +
                        ex.Message);
                }
            }

            // With no connectors, the fresh instance is useless, so it is deleted before returning
            // null.
            if (!_connectorService.TryGetConnectors(fej, out var fejConnectors))
            {
                warnings.Add(
                    $"{warningContext}: FEJ のコネクタ取得に失敗しました。" +
                    $"ElementId: {fej.Id.Value}");

                SafeDelete(
                    fej,
                    warnings,
                    warningContext + ": FEJ の削除に失敗しました。");

                return null;
            }

            var fejConnector = _connectorService.FindBestConnector(
                fejConnectors,
                jointPoint);

            if (fejConnector == null)
            {
                warnings.Add(
                    $"{warningContext}: FEJ のコネクタを特定できません。" +
                    $"ElementId: {fej.Id.Value}");

                SafeDelete(
                    fej,
                    warnings,
                    warningContext + ": FEJ の削除に失敗しました。");

                return null;
            }

            // Shifts the instance so the chosen connector's origin sits on the joint point; the
            // result is not checked, and any failure surfaces only as a warning.
            _connectorService.TryMoveToAlignConnectorOrigin(
                fej,
                fejConnector,
                jointPoint,
                warnings,
                warningContext + ": FEJ の位置合わせに失敗しました。");

            EvaluateConnectorAlignment(
                fejConnector,
                busDuctEndConnector,
                desiredFejConnectorDirection,
                out var dotFacing,
                out var dotUpSigned);

            // Triggers on zero as well, so an up axis that is exactly horizontal also gets
            // flipped; lower ends are never flipped.
            if (isUpperEnd && dotUpSigned <= 0.0)
            {
                var rotationApplied = TryRotateFejHalfTurn(
                    fej.Id,
                    jointPoint,
                    yawAngleRad,
                    warnings,
                    warningContext + ": FEJ の天地反転（180°）に失敗しました。");

                // If the flip fails or the connectors can't be read again, the connector and dot
                // values from before the flip are kept.
                if (rotationApplied &&
                    _connectorService.TryGetConnectors(fej, out var rotatedFejConnectors))
                {
                    var rotatedFejConnector = _connectorService.FindBestConnector(
                        rotatedFejConnectors,
                        jointPoint);

                    if (rotatedFejConnector != null)
                    {
                        _connectorService.TryMoveToAlignConnectorOrigin(
                            fej,
                            rotatedFejConnector,
                            jointPoint,
                            warnings,
                            warningContext + ": 反転後の位置合わせに失敗しました。");

                        EvaluateConnectorAlignment(
                            rotatedFejConnector,
                            busDuctEndConnector,
                            desiredFejConnectorDirection,
                            out var dotFacing2,
                            out var dotUpSigned2);

                        // From here on, the connection and the checks below use the connector
                        // measured after the flip.
                        fejConnector = rotatedFejConnector;
                        dotFacing = dotFacing2;
                        dotUpSigned = dotUpSigned2;
                    }
                }
            }

            if (shouldConnectToBusDuct)
            {
                try
                {
                    // Connection happens after alignment; a failure is reported, but the fitting
                    // is still returned.
                    busDuctEndConnector.ConnectTo(fejConnector);
                }
                catch (Exception ex)
                {
                    warnings.Add(warningContext + ": FEJ の接続に失敗しました。" + ex.Message);
                }
            }

            // The absolute value means a connector pointing exactly against the target (dot -1)
            // passes this check as well as one pointing along it (dot 1).
            if (Math.Abs(dotFacing) < _minFacingDot)
            {
                warnings.Add(
                    $"{warningContext}: FEJ の正面向きが十分に一致しませんでした。" +
                    $"DotFacing: {dotFacing:0.000}");
            }

            // Uses a strict comparison, unlike the flip test above: an up dot of exactly 0 causes
            // a flip but no warning here, while negative infinity from a degenerate measurement
            // does warn.
            if (isUpperEnd && dotUpSigned < 0.0)
            {
                warnings.Add(
                    $"{warningContext}: FEJ の上下が反転している可能性があります。" +
                    $"DotUp: {dotUpSigned:0.000}");
            }

            return fej;
        }

        /// <summary>
        /// The half-turn axis is horizontal: BasisY turned by the yaw, e.g. yaw 90° gives (-1,0,0).
        /// BasisX turned by the yaw is tried only if that attempt returns false.
        /// </summary>
        private bool TryRotateFejHalfTurn(
            ElementId elementId,
            XYZ axisPoint,
            double yawAngleRad,
            ICollection<string> warnings,
            string warningPrefix)
        {
            var orientation = Transform.CreateRotation(
                XYZ.BasisZ,
                yawAngleRad);

            var rotatedBasisY = orientation.OfVector(XYZ.BasisY);

            if (TryApplyHalfTurnByDoubleMirror(
                elementId,
                axisPoint,
                rotatedBasisY,
                warnings,
                warningPrefix))
            {
                return true;
            }

            // Warnings from the failed first attempt stay in the collection even if this second
            // attempt succeeds.
            var rotatedBasisX = orientation.OfVector(XYZ.BasisX);

            return TryApplyHalfTurnByDoubleMirror(
                elementId,
                axisPoint,
                rotatedBasisX,
                warnings,
                warningPrefix);
        }

        /// <summary>
        /// Deletes and turns any exception into a warning, so callers can continue.
        /// </summary>
        private void SafeDelete(
            Element element,
            ICollection<string> warnings,
            string warningPrefix)
        {
            try
            {
                _doc.Delete(element.Id);
            }
            catch (Exception ex)
            {
                warnings.Add(warningPrefix + " " + ex.Message);
            }
        }

        /// <summary>
        /// Both outputs become negative infinity when any direction is zero-length, so callers see
        /// them as the worst possible scores.
        /// </summary>
        private void EvaluateConnectorAlignment(
            Connector sourceConnector,
            Connector targetConnector,
            XYZ desiredZ,
            out double dotFacing,
            out double dotUpSigned)
        {
            var sourceDirection = sourceConnector.CoordinateSystem.BasisZ;
            var targetDirection = targetConnector.CoordinateSystem.BasisZ;

            if (sourceDirection.IsZeroLength() ||
                targetDirection.IsZeroLength() ||
                desiredZ.IsZeroLength())
            {
                dotFacing = double.NegativeInfinity;
                dotUpSigned = double.NegativeInfinity;
                return;
            }

            // The desired direction is not normalized here; the caller passes a vector that is
            // already normalized.
            dotFacing = sourceDirection.Normalize().DotProduct(desiredZ);

            var upAxis = ResolveUpAxis(
                sourceConnector.CoordinateSystem,
                desiredZ);

            if (upAxis.IsZeroLength())
            {
                dotUpSigned = double.NegativeInfinity;
                return;
            }

            // The sign is kept: a negative value means the chosen up axis points downward.
            dotUpSigned = upAxis.Normalize().DotProduct(XYZ.BasisZ);
        }

        /// <summary>
        /// Picks the connector basis vector that best serves as "up": it scores 0.7 for being
        /// perpendicular to the connection and 0.3 for being vertical. With a horizontal
        /// connection, a vertical basis vector scores 1.0; with a vertical connection, the
        /// horizontal ones tie at 0.7, and the first in X, Y, Z order wins because the comparison
        /// is strict.
        /// </summary>
        private XYZ ResolveUpAxis(
            Transform connectorCoordinateSystem,
            XYZ connectionDirection)
        {
            if (connectionDirection.IsZeroLength())
            {
                return XYZ.Zero;
            }

            var normalizedConnection = connectionDirection.Normalize();

            var candidates = new[]
            {
                connectorCoordinateSystem.BasisX,
                connectorCoordinateSystem.BasisY,
                connectorCoordinateSystem.BasisZ
            };

            var best = XYZ.Zero;
            var bestScore = double.NegativeInfinity;

            foreach (var candidate in candidates)
            {
                if (candidate.IsZeroLength())
                {
                    continue;
                }

                var normalized = candidate.Normalize();
                var perpendicularScore =
                    1.0 - Math.Abs(normalized.DotProduct(normalizedConnection));
                var verticalScore =
                    Math.Abs(normalized.DotProduct(XYZ.BasisZ));

                var score = perpendicularScore * 0.7 + verticalScore * 0.3;

                if (score > bestScore)
                {
                    bestScore = score;
                    // The direction of the basis vector is kept as given and not turned to point
                    // up, which is what lets the caller detect an upside-down fitting.
                    best = normalized;
                }
            }

            return best;
        }

        /// <summary>
        /// Reflecting across two planes that meet along a line at angle θ equals a rotation of 2θ
        /// about that line. Both planes here contain the axis and are perpendicular to each other,
        /// so the result is a 180° turn.
        /// </summary>
        private bool TryApplyHalfTurnByDoubleMirror(
            ElementId elementId,
            XYZ axisOrigin,
            XYZ axisDirection,
            ICollection<string> warnings,
            string warningPrefix)
        {
            if (axisDirection.IsZeroLength())
            {
                warnings.Add(warningPrefix + " 回転軸方向が無効です。");
                return false;
            }

            var axis = axisDirection.Normalize();
            var reference = XYZ.BasisZ;

            // When the axis is nearly vertical, BasisZ would give an almost zero cross product, so
            // BasisX is used as the reference instead.
            if (Math.Abs(axis.DotProduct(reference)) > 0.99)
            {
                reference = XYZ.BasisX;
            }

            var firstNormal = axis.CrossProduct(reference);

            if (firstNormal.IsZeroLength())
            {
                warnings.Add(warningPrefix + " Mirror 平面を作成できません。");
                return false;
            }

            firstNormal = firstNormal.Normalize();
            // Perpendicular to both the axis and the first normal, so the second plane also
            // contains the axis and meets the first plane at 90°.
            var secondNormal = axis.CrossProduct(firstNormal);

            if (secondNormal.IsZeroLength())
            {
                warnings.Add(warningPrefix + " Mirror 平面を作成できません。");
                return false;
            }

            secondNormal = secondNormal.Normalize();

            var firstPlane = Plane.CreateByNormalAndOrigin(
                firstNormal,
                axisOrigin);

            var secondPlane = Plane.CreateByNormalAndOrigin(
                secondNormal,
                axisOrigin);

            ICollection<ElementId> elementIds = new List<ElementId> { elementId };

            try
            {
                // Mirror を2回適用すると 180° Rotation になる。
                ElementTransformUtils.MirrorElements(
                    _doc,
                    elementIds,
                    firstPlane,
                    false);

                // The false argument to MirrorElements mirrors the element in place instead of
                // creating a mirrored copy; each call uses the same id.
                ElementTransformUtils.MirrorElements(
                    _doc,
                    elementIds,
                    secondPlane,
                    false);

                return true;
            }
            catch (Exception ex)
            {
                warnings.Add(warningPrefix + " " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Looks only at cable tray fittings whose family name matches case-insensitively, whatever
        /// their type. It returns the one whose location point is nearest the joint within the
        /// tolerance (boundary included), or null.
        /// </summary>
        private FamilyInstance FindExistingFejNearPoint(
            FamilySymbol symbol,
            XYZ jointPoint)
        {
            var toleranceInternal = UnitUtils.ConvertToInternalUnits(
                _existingFejSearchToleranceMm,
                UnitTypeId.Millimeters);

            var candidates = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_CableTrayFitting)
                .Cast<FamilyInstance>()
                .Where(instance => instance.Symbol != null)
                .Where(instance => string.Equals(
                    instance.Symbol.FamilyName,
                    symbol.FamilyName,
                    StringComparison.OrdinalIgnoreCase));

            FamilyInstance best = null;
            var bestDistance = double.MaxValue;

            foreach (var candidate in candidates)
            {
                // Instances without a point location, such as curve-based ones, can't be measured
                // and are skipped.
                if (!(candidate.Location is LocationPoint locationPoint))
                {
                    continue;
                }

                var distance = locationPoint.Point.DistanceTo(jointPoint);

                if (distance <= toleranceInternal && distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }

            return best;
        }
    }
}
