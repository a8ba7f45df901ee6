/*
 * Creates an Accessory for the type string "ACCESSORY", matched ignoring case, as one
 * IOriginCreator strategy.
 */
using Autodesk.Revit.DB;
using System;

namespace ObteRo.Models.StructuralComponent.Origin;

internal sealed class AccessoryOriginCreator : IOriginCreator
{
    public bool SupportsType(string type)
        => string.Equals(type, "ACCESSORY", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The secondary connector is passed before the primary one to the Accessory constructor.
    /// </summary>
    public ConnectorBase Create(FamilyInstance familyInstance, XYZ position, Connector primaryConnector, Connector secondaryConnector)
        => new Accessory(position, familyInstance, secondaryConnector, primaryConnector);
}
