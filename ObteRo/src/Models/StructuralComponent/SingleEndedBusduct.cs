/*
 * Models a busduct piece with one connector. It tracks the start and end points of a drawn segment
 * and can shorten the placed family so its end reaches a target point. PrimaryConnector is always
 * null, so FindJoinerAtStart returns null for this piece.
 */
using Autodesk.Revit.DB;
using ObteRo.Extensions;
using ObteRo.Utils;
using System;
using System.Linq;

namespace ObteRo.Models.StructuralComponent
{
    public class SingleEndedBusduct : IBusductComponent
    {
        public XYZ Start { get; private set; }
        public XYZ End { get; private set; }
        public FamilyInstance FamilyInstance { get; private set; }
        public Connector PrimaryConnector => null;
        public Connector SecondaryConnector { get; private set; }

        // The single connector is both ends until SetEnd moves End.
        public SingleEndedBusduct(XYZ position, FamilyInstance familyInstance, Connector connector)
        {
            Start = position;
            End = position;
            FamilyInstance = familyInstance;
            SecondaryConnector = connector;
        }

        public void SetEnd(XYZ newEnd)
        {
            End = newEnd ?? throw new ArgumentNullException(nameof(newEnd));
        }
        /// <summary>
        /// Zero vector until SetEnd moves End away from Start.
        /// </summary>
        public XYZ GetDirection() => End - Start;

        /// <summary>
        /// Returns without any change when the owner is not a point-located family instance, when
        /// "Length1" is missing or zero, or when the target sits on the connector. Otherwise it
        /// trims the length by the offset along the connector axis that lines up best with the
        /// target. Example: Length1 10 ft with a target 3 ft along that axis gives 7 ft. A target
        /// 12 ft away is clamped to 1e-6.
        /// </summary>
        public void AdjustLength(XYZ targetPosition, Connector basisConnector)
        {
            if (basisConnector?.Owner is not FamilyInstance familyInstance ||
                familyInstance.Location is not LocationPoint)
            {
                return;
            }

            var currentLength = familyInstance.GetNumericParam("Length1", UnitTypeId.Feet) ?? 0.0;
            if (currentLength <= 1e-9)
            {
                return;
            }

            var axis = basisConnector.CoordinateSystem;
            var vectorToTarget = targetPosition - basisConnector.Origin;

            if (vectorToTarget.GetLength() <= 1e-9)
            {
                return;
            }

            var alignedAxis = new[] { axis.BasisX, axis.BasisY, axis.BasisZ }
                .OrderByDescending(axisVector => Math.Abs(vectorToTarget.Normalize().DotProduct(axisVector.Normalize())))
                .First()
                .Normalize();

            var projectedLength = Math.Abs(vectorToTarget.DotProduct(alignedAxis));
            var targetLength = Math.Max(1e-6, currentLength - projectedLength);

            var connectors = familyInstance.MEPModel?.ConnectorManager?.Connectors;
            if (connectors != null)
            {
                // Takes the family's first connector, and falls back to basisConnector only when
                // the collection is empty. The element is moved so that connector lands on the
                // target.
                var basisOnFamily = connectors.Cast<Connector>().FirstOrDefault() ?? basisConnector;

                var moveVector = targetPosition - basisOnFamily.Origin;

                if (moveVector.GetLength() > 1e-6)
                {
                    ElementTransformUtils.MoveElement(familyInstance.Document, familyInstance.Id, moveVector);
                }
            }

            // Written after the move, in the same feet units read above.
            familyInstance.SetNumericParameter("Length1", targetLength);
        }
    }
}
