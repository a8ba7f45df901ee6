/*
 * Maps a steel size to the Revit family and type that represent it. The constructor loads all
 * steel size definitions once. It chooses a family from the first letter of each RevitTypeName and
 * stores family and type under a key built from the definition's Type and SteelSize text. Get
 * looks the size up in that map, rejects values it lacks with a message naming the field, and
 * hands the family and type names to the resolver.
 */
using ObteRo.Domain.SupportPart;
using ObteRo.Infrastructure.Family;
using Autodesk.Revit.DB;

namespace ObteRo.Infrastructure.SupportPart;

/// <summary>
/// 鋼材のFamilySymbolリポジトリ
/// </summary>
internal sealed class SteelFamilySymbolRepository
{
    private const string SteelFamilyD = "Support_Parts_D";
    private const string SteelFamilyL = "Support_Parts_L";
    private const string SteelFamilyC = "Support_Parts_C";

    private readonly RevitFamilySymbolResolver _familySymbolResolver;
    private readonly Dictionary<string, (string FamilyName, string TypeName)> _steelTypeSelections;

    public SteelFamilySymbolRepository(
        RevitFamilySymbolResolver familySymbolResolver,
        ISteelSizeDefinitionRepository steelSizeDefinitionRepository)
    {
        ArgumentNullException.ThrowIfNull(familySymbolResolver);
        ArgumentNullException.ThrowIfNull(steelSizeDefinitionRepository);

        _familySymbolResolver = familySymbolResolver;
        _steelTypeSelections = BuildSteelTypeSelections(steelSizeDefinitionRepository.LoadAll());
    }

    public FamilySymbol Get(SteelSizeValueObject steelSize, string fieldLabel)
    {
        ArgumentNullException.ThrowIfNull(steelSize);

        // The size's Value is used as the key exactly as given, compared without regard to case
        // against the keys built in BuildSteelTypeSelections.
        if (_steelTypeSelections.TryGetValue(steelSize.Value, out var steelTypeSelection) == false)
        {
            throw new InvalidOperationException(
                $"支持材項目「{fieldLabel}」の値「{steelSize.Value}」は操作処理で未対応です。");
        }

        return _familySymbolResolver.ResolveOrLoad(steelTypeSelection.FamilyName, steelTypeSelection.TypeName);
    }

    private static Dictionary<string, (string FamilyName, string TypeName)> BuildSteelTypeSelections(
        IReadOnlyList<SteelSizeDefinitionValueObject> definitions)
    {
        var selections = new Dictionary<string, (string FamilyName, string TypeName)>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < definitions.Count; i++)
        {
            var definition = definitions[i];
            // A definition whose RevitTypeName starts with a letter other than D, L or C is
            // skipped, so its size can never be selected here.
            var familyName = GetSteelFamilyName(definition.RevitTypeName);
            if (string.IsNullOrWhiteSpace(familyName))
            {
                continue;
            }

            // Type "L" with SteelSize "50x50x6" gives the key "L 50x50x6".
            var selectionKey = definition.Type + " " + definition.SteelSize.Value;
            // The first definition for a key wins and later duplicates are dropped without error.
            // The type-name matching in SupportStrengthParameterResolver instead rejects duplicate
            // RevitTypeName entries.
            if (selections.ContainsKey(selectionKey) == false)
            {
                selections.Add(selectionKey, (familyName, definition.RevitTypeName));
            }
        }

        return selections;
    }

    /// <summary>
    /// Only the first character decides the family, tested without regard to case in the order D,
    /// L, C; for example, "d-100" maps to the D family.
    /// </summary>
    private static string? GetSteelFamilyName(string revitTypeName)
    {
        if (revitTypeName.StartsWith("D", StringComparison.OrdinalIgnoreCase))
        {
            return SteelFamilyD;
        }

        if (revitTypeName.StartsWith("L", StringComparison.OrdinalIgnoreCase))
        {
            return SteelFamilyL;
        }

        if (revitTypeName.StartsWith("C", StringComparison.OrdinalIgnoreCase))
        {
            return SteelFamilyC;
        }

        return null;
    }
}
