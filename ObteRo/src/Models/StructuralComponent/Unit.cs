/*
 * Models a placed unit with two connectors, maps its own type enum one-to-one onto
 * ConnectorBaseType, and lets its connector roles be exchanged.
 */
using System;
using Autodesk.Revit.DB;

namespace ObteRo.Models.StructuralComponent;

internal class Unit : ConnectorBase
{
    internal enum Type
    {
        HLVLR,
        HLVLL,
        VZ,
        HZ,
        OTHER
    }

    public Type UnitType { get; private set; }

    public Unit(Type type, XYZ position, FamilyInstance familyInstance, Connector primaryConnector, Connector secondaryConnector) :
        base(position, familyInstance, primaryConnector, secondaryConnector)
    {
        UnitType = type;
        // Every unit has two connection points, whatever its type.
        ConnectionPointCount = 2;
    }

    public override ConnectorBaseType GetConnectorType()
    {
        return UnitType switch
        {
            Type.HLVLR => ConnectorBaseType.HLVLR,
            Type.HLVLL => ConnectorBaseType.HLVLL,
            Type.VZ => ConnectorBaseType.VZ,
            Type.HZ => ConnectorBaseType.HZ,
            Type.OTHER => ConnectorBaseType.OTHER,
            _ => throw new NotSupportedException(),
        };
    }

    /// <summary>
    /// Moves the instance's location point to position when it has one. It then returns a new Unit
    /// over the same FamilyInstance with primary and secondary exchanged. The instance is shared,
    /// so the move affects both objects.
    /// </summary>
    public Unit SwapConnectors(XYZ position)
    {
        var locationPoint = FamilyInstance.Location as LocationPoint;
        if (locationPoint != null) locationPoint.Point = position;
        return new Unit(UnitType, position, FamilyInstance, SecondaryConnector, PrimaryConnector);
    }
}
