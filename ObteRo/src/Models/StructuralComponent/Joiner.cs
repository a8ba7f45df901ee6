/*
 * Places joiner family instances in the Revit document and turns them so their connectors meet the
 * previous part and point along the route. Create picks HL, VL or PJ by comparing the travel
 * direction with the axes of the connector being extended, places that family symbol at
 * previousPoint, then rotates it in two steps. The first step makes the primary connector face the
 * previous connector, and the second turns about the primary axis to aim the secondary side.
 * CreatePJ performs the same two rotations from directions it is given. FindJoinerAtStart instead
 * wraps an existing joiner attached to a busduct's primary connector.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ObteRo.Extensions;
using ObteRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Models.StructuralComponent
{
    internal class JoinerFactory
    {
        public JoinerFactory()
        {
        }

        /// <summary>
        /// newestConnector is the connector being extended. previousPoint is both the placement
        /// point and the pivot of the later rotations.
        /// </summary>
        public Joiner Create(
            Dictionary<string, FamilySymbol> familySymbols,
            Connector newestConnector,
            XYZ previousPoint,
            XYZ currentPoint)
        {
            var type = CalculateType(newestConnector, previousPoint, currentPoint);
            // The key is the enum name ("HL", "VL" or "PJ"). A missing key throws
            // KeyNotFoundException.
            var familySymbol = familySymbols[type.ToString()];

            // Revit requires a symbol to be activated before instances of it can be placed.
            if (!familySymbol.IsActive)
            {
                familySymbol.Activate();
            }
            var familyInstance = CreateInstance(previousPoint, familySymbol);

            var connectors = familyInstance.MEPModel.ConnectorManager.Connectors;

            // Primary and secondary are told apart by MEPConnectorInfo.IsPrimary, ignoring "PB"
            // connectors. First throws if the family lacks either one.
            var primaryConnector = connectors
                .Cast<Connector>()
                .First(c => c.Description != "PB" && c.GetMEPConnectorInfo().IsPrimary);
            var secondaryConnector = connectors
                .Cast<Connector>()
                .First(c => c.Description != "PB" && !c.GetMEPConnectorInfo().IsPrimary);

            var joiner = new Joiner(type, previousPoint, familyInstance, primaryConnector, secondaryConnector);

            Rotate(joiner, newestConnector, previousPoint, currentPoint);
            return joiner;
        }
        public Joiner CreatePJ(
            Dictionary<string, FamilySymbol> familySymbols,
            XYZ placementPoint,
            XYZ directionZ,
            XYZ directionY)
        {

            var type = Joiner.Type.PJ;
            var familySymbol = familySymbols[type.ToString()];
            if (!familySymbol.IsActive)
            {
                familySymbol.Activate();
            }
            var familyInstance = CreateInstance(placementPoint, familySymbol);
            var connectors = familyInstance.MEPModel.ConnectorManager.Connectors;
            var primaryConnector = connectors.Cast<Connector>()
                .First(c => c.Description != "PB" && c.GetMEPConnectorInfo().IsPrimary);
            var secondaryConnector = connectors.Cast<Connector>()
                .First(c => c.Description != "PB" && !c.GetMEPConnectorInfo().IsPrimary);

            var joiner = new Joiner(type, placementPoint, familyInstance, primaryConnector, secondaryConnector);
            // The secondary BasisY is read only after the primary rotation, so the second angle is
            // taken from the orientation left by the first rotation.
            RotatePrimaryConnector(joiner, directionZ);
            var secondaryDirection = joiner.SecondaryConnector.CoordinateSystem.BasisY;
            RotateSecondaryConnector(joiner, secondaryDirection, directionY);

            return joiner;
        }
        /// <summary>
        /// Returns null, never throws, whenever a piece is missing. The connector touching the
        /// busduct becomes the joiner's secondary and the joiner's other connector becomes its
        /// primary. Only HL and VL joiners are returned, so PJ and OTHER also give null.
        /// </summary>
        public Joiner FindJoinerAtStart(
            IBusductComponent startBusduct,
            Func<FamilyInstance, string> getConnectorType,
            Func<FamilyInstance, string> getConnectorShape)
        {
            var primaryConnector = startBusduct.PrimaryConnector;
            // A busduct type whose PrimaryConnector is always null never yields a joiner here.
            if (primaryConnector == null) return null;

            // primaryConnector に繋がっている相手を探す
            var connected = primaryConnector.AllRefs
                ?.Cast<Connector>()
                .FirstOrDefault(c =>
                    c?.IsValidObject == true &&
                    c.Owner is FamilyInstance fi && fi.Id != startBusduct.FamilyInstance.Id &&
                    !string.Equals(c.Description, "PB", StringComparison.OrdinalIgnoreCase));

            var joinerInstance = connected?.Owner as FamilyInstance;
            if (joinerInstance == null || !joinerInstance.IsValidObject) return null;

            // 接続された相手がJOINERかどうか確認
            if (!string.Equals(getConnectorType(joinerInstance), "JOINER", StringComparison.OrdinalIgnoreCase)) return null;

            // Joiner型（HLJ/VLJ）ならば Joiner オブジェクトを返す
            string shape = getConnectorShape(joinerInstance);
            var type = GetJoinerType(shape);


            // secondaryConnector
            var secondaryConnector = joinerInstance.MEPModel.ConnectorManager.Connectors
                .Cast<Connector>()
                .FirstOrDefault(c =>
                    c?.IsValidObject == true &&
                    !string.Equals(c.Description, "PB", StringComparison.OrdinalIgnoreCase) &&
                    c.Id != connected.Id);

            if (secondaryConnector == null) return null;

            var position = (joinerInstance.Location as LocationPoint)?.Point;
            if (position == null) return null;

            // Constructor order is (primary, secondary), so the busduct-side connector lands in
            // the secondary slot.
            var joiner = new Joiner(type, position, joinerInstance, secondaryConnector, connected);
            if (joiner.JoinerType != Joiner.Type.VL && joiner.JoinerType != Joiner.Type.HL) return null;

            return joiner;


        }

        /// <summary>
        /// Each dot product is the cosine between the unit travel direction and one connector axis.
        /// A magnitude above 0.99 means within about 8.1° of that axis, either way along it. The
        /// axes are checked X, then Y, then Z. Example: travel (0,0,1) with BasisY = (0,0,1) gives
        /// dotX 0 and dotY 1, so VL. A 45° diagonal gives about 0.707 on two axes, so no axis
        /// qualifies and it throws.
        /// </summary>
        private Joiner.Type CalculateType(Connector newestConnector, XYZ previousPoint, XYZ selectedPoint)
        {
            var targetDirection = (selectedPoint - previousPoint).Normalize();
            var connectionDirX = newestConnector.CoordinateSystem.BasisX.Normalize();
            var connectionDirY = newestConnector.CoordinateSystem.BasisY.Normalize();
            var connectionDirZ = newestConnector.CoordinateSystem.BasisZ.Normalize();

            var dotProductX = connectionDirX.DotProduct(targetDirection);
            var dotProductY = connectionDirY.DotProduct(targetDirection);
            var dotProductZ = connectionDirZ.DotProduct(targetDirection);

            if (Math.Abs(dotProductX) > 0.99)
            {
                return Joiner.Type.HL;
            }
            else if (Math.Abs(dotProductY) > 0.99)
            {
                return Joiner.Type.VL;
            }
            else if (Math.Abs(dotProductZ) > 0.99)
            {
                return Joiner.Type.PJ;
            }


            throw new Exception("未定義の接続方向です。");
        }
        /// <summary>
        /// Exact, case-sensitive match on the "形状" value. Any unknown name maps to OTHER instead of
        /// throwing.
        /// </summary>
        public Joiner.Type GetJoinerType(string typeName)
        {
            return typeName switch
            {
                "VLJ" => Joiner.Type.VL,
                "HLJ" => Joiner.Type.HL,
                "PJ" => Joiner.Type.PJ,
                _ => Joiner.Type.OTHER
            };
        }
        private FamilyInstance CreateInstance(XYZ point, FamilySymbol familySymbol)
        {
            return RevitApi.Doc.Create.NewFamilyInstance(point, familySymbol, StructuralType.NonStructural);
        }

        /// <summary>
        /// The primary connector is turned to face the reverse of the newest connector's Z, so the
        /// two connectors point at each other. PJ then aligns its secondary Y with the newest
        /// connector's Y, and the other kinds align their secondary Z with the travel direction.
        /// </summary>
        private void Rotate(Joiner joiner, Connector newestConnector, XYZ previousPoint, XYZ currentPoint)
        {
            var directionZ = -newestConnector.CoordinateSystem.BasisZ;
            RotatePrimaryConnector(joiner, directionZ);

            XYZ connectorDir, directionY;
            if (joiner.JoinerType == Joiner.Type.PJ)
            {
                connectorDir = joiner.SecondaryConnector.CoordinateSystem.BasisY;
                directionY = newestConnector.CoordinateSystem.BasisY;
            }
            else
            {
                connectorDir = joiner.SecondaryConnector.CoordinateSystem.BasisZ;
                directionY = (currentPoint - previousPoint).Normalize();
            }
            RotateSecondaryConnector(joiner, connectorDir, directionY);
        }
        /// <summary>
        /// AngleTo returns 0 to π. The turn uses the cross-product axis through joiner.Position, so
        /// the instance pivots in place.
        /// </summary>
        private void RotatePrimaryConnector(Joiner joiner, XYZ targetDirection)
        {
            var connectorDirection = joiner.PrimaryConnector.CoordinateSystem.BasisZ;
            var angle = connectorDirection.AngleTo(targetDirection);

            if (angle.IsAlmostEqualTo(0.0, 1e-9))
            {
                return;
            }


            var rotationAxisDirection = GetPrimaryConnectorRotationAxis(connectorDirection, targetDirection, angle);


            // A zero-length axis skips the rotation without any error.
            if (!rotationAxisDirection.IsZeroLength())
            {
                var rotationAxis = Line.CreateBound(joiner.Position, joiner.Position + rotationAxisDirection);
                joiner.FamilyInstance.Location.Rotate(rotationAxis, angle);
            }
        }
        /// <summary>
        /// The unsigned angle comes from the caller-supplied axis read before this call. Its sign
        /// comes from comparing connectorDirection × targetDirection with the primary Z. Rotating
        /// about the primary Z keeps the alignment made by RotatePrimaryConnector.
        /// </summary>
        private void RotateSecondaryConnector(Joiner joiner, XYZ targetConnectorAxis, XYZ targetDirection)
        {
            XYZ connectorDirection;
            if (joiner.JoinerType == Joiner.Type.PJ)
            {
                connectorDirection = joiner.SecondaryConnector.CoordinateSystem.BasisY;
            }
            else
            {
                connectorDirection = joiner.SecondaryConnector.CoordinateSystem.BasisZ;
            }

            var angle = targetConnectorAxis.AngleTo(targetDirection);

            if (angle.IsAlmostEqualTo(0.0, 1e-9))
            {
                return;
            }

            // Read after the primary rotation, so this is the turned primary axis.
            var axis = joiner.PrimaryConnector.CoordinateSystem.BasisZ.Normalize();
            var cross = connectorDirection.CrossProduct(targetDirection);
            if (axis.DotProduct(cross) < 0)
            {
                angle = -angle;
            }


            if (!axis.IsZeroLength())
            {
                var rotationAxis = Line.CreateBound(joiner.Position, joiner.Position + axis);
                joiner.FamilyInstance.Location.Rotate(rotationAxis, angle);
            }
        }
        /// <summary>
        /// At exactly π the cross product of opposite vectors is zero, so a perpendicular axis is
        /// built from the first world axis that is not nearly parallel. Any perpendicular axis
        /// flips the direction. Example: connector (1,0,0) rejects BasisX (dot 1), accepts BasisY
        /// (dot 0), and gives axis (0,0,1).
        /// </summary>
        private XYZ GetPrimaryConnectorRotationAxis(XYZ connectorDirection, XYZ targetDirection, double angle)
        {
            if (angle.IsAlmostEqualTo(System.Math.PI, 1e-9))
            {
                var possibleAxes = new List<XYZ>
                {
                    XYZ.BasisX,
                    XYZ.BasisY,
                    XYZ.BasisZ
                };

                foreach (var axis in possibleAxes)
                {
                    if (Math.Abs(connectorDirection.DotProduct(axis)) <= 0.99)
                    {
                        return connectorDirection.CrossProduct(axis).Normalize();
                    }
                }

                throw new InvalidOperationException("適切な回転軸が見つかりませんでした。");
            }

            return connectorDirection.CrossProduct(targetDirection).Normalize();
        }


    }

    internal class Joiner : ConnectorBase
    {
        public Joiner(
            Type type,
            XYZ position,
            FamilyInstance familyInstance,
            Connector primaryConnector,
            Connector secondaryConnector)
            : base(position, familyInstance, primaryConnector, secondaryConnector)
        {
            JoinerType = type;
            // A joiner always reports one connection point.
            ConnectionPointCount = 1;
        }
        public Type JoinerType { get; private set; }
        /// <summary>
        /// One-to-one map from the joiner's own kind to the shared ConnectorBaseType.
        /// </summary>
        public override ConnectorBaseType GetConnectorType()
        {
            return JoinerType switch
            {
                Type.HL => ConnectorBaseType.HL,
                Type.VL => ConnectorBaseType.VL,
                Type.PJ => ConnectorBaseType.PJ,
                Type.OTHER => ConnectorBaseType.OTHER,
                _ => throw new NotSupportedException()
            };
        }

        internal enum Type
        {
            HL,
            VL,
            PJ,
            OTHER
        }
    }
}
