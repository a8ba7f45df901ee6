/*
 * Creates Unit connector objects of kind OTHER for the type "UNIT".
 */
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent.Interfaces;

namespace ObteRo.Models.StructuralComponent.Origin;

/// <summary>
/// Unit コネクタ向けのオリジンクリエイター
/// </summary>
internal sealed class UnitOriginCreator : IOriginCreator
{
    /// <summary>
    /// The comparison ignores case, so "unit" also matches.
    /// </summary>
    public bool SupportsType(string type)
        => string.Equals(type, "UNIT", System.StringComparison.OrdinalIgnoreCase);

    public ConnectorBase Create(FamilyInstance familyInstance, XYZ position, Connector primaryConnector, Connector secondaryConnector)
    {
        return new Unit(Unit.Type.OTHER, position, familyInstance, primaryConnector, secondaryConnector);
    }
}
