/*
 * Builds a Joiner for the type "JOINER", matched ignoring case. It reads the instance's "形状"
 * string parameter and asks the injected JoinerFactory which joiner type that value names.
 */
using Autodesk.Revit.DB;
using System;
using ObteRo.Utils;

namespace ObteRo.Models.StructuralComponent.Origin;

internal sealed class JoinerOriginCreator : IOriginCreator
{
    private readonly JoinerFactory _joinerFactory;

    public JoinerOriginCreator(JoinerFactory joinerFactory)
        => _joinerFactory = joinerFactory;

    public bool SupportsType(string type)
        => string.Equals(type, "JOINER", StringComparison.OrdinalIgnoreCase);

    public ConnectorBase Create(FamilyInstance familyInstance, XYZ position, Connector primaryConnector, Connector secondaryConnector)
    {
        // A missing "形状" value throws InvalidOperationException before any factory lookup, so no
        // Joiner is created.
        string sub = (familyInstance.GetStringParam("形状")) ?? throw new InvalidOperationException("インスタンスパラメータの「形状」項目が設定されていません。");

        var type = _joinerFactory.GetJoinerType(sub);
        return new Joiner(type, position, familyInstance, primaryConnector, secondaryConnector);
    }
}
