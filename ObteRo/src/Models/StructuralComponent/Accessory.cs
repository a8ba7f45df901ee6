/*
 * Models a fitting with a single connection point on the shared connector base: it fixes the
 * connection point count at one and always reports the TERMINAL connector type.
 */
using Autodesk.Revit.DB;

namespace ObteRo.Models.StructuralComponent
{
    internal class Accessory : ConnectorBase
    {
        public Accessory(XYZ position, FamilyInstance familyInstance, Connector primaryConnector,
            Connector secondaryConnector)
            : base(position, familyInstance, primaryConnector, secondaryConnector)
        {
            ConnectionPointCount = 1;
        }

        public override ConnectorBaseType GetConnectorType()
        {
            return ConnectorBaseType.TERMINAL;
        }
    }
}
