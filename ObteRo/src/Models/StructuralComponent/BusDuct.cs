/*
 * Holds one straight bus duct run: its start and end points, its Revit family instance and its two
 * connectors. Start, the instance and the connectors are set only by the constructor. End changes
 * only through SetEnd or AdjustLength. AdjustLength also moves and resizes the instance so that
 * the run spans from Start to the new point.
 */
using System;
using Autodesk.Revit.DB;
using ObteRo.Extensions;

namespace ObteRo.Models.StructuralComponent
{
    public class BusDuct : IBusductComponent
    {
        public XYZ Start { get; private set; }
        public XYZ End { get; private set; }

        public FamilyInstance FamilyInstance { get; private set; }
        public Connector PrimaryConnector { get; private set; }
        public Connector SecondaryConnector { get; private set; }

        public BusDuct(XYZ start, XYZ end, FamilyInstance familyInstance, Connector primaryConnector, Connector secondaryConnector)
        {
            Start = start;
            End = end;
            FamilyInstance = familyInstance;
            PrimaryConnector = primaryConnector;
            SecondaryConnector = secondaryConnector;
        }

        public void SetEnd(XYZ newEnd)
        {
            End = newEnd ?? throw new ArgumentNullException(nameof(newEnd));
        }

        public XYZ GetDirection()
        {
            return End - Start;
        }

        public void AdjustLength(XYZ targetPosition, Connector primaryConnector)
        {
            // Start stays fixed and the instance is centred between Start and the target. For
            // example, Start (0,0,0) and target (4,0,0) give location (2,0,0) and Length1 4. The
            // location is moved only when the instance is point-based.
            var newLocation = (Start + targetPosition) / 2.0;
            var newLength = Start.DistanceTo(targetPosition);

            if (FamilyInstance.Location is LocationPoint locPoint)
            {
                locPoint.Point = newLocation;
            }

            FamilyInstance.SetNumericParameter("Length1", newLength);
            SetEnd(targetPosition);
        }
    }
}
