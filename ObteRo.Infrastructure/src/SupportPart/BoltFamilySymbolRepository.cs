/*
 * Resolves the Revit FamilySymbol for a bolt size in a single fixed bolt family. The size is first
 * checked against the bolt sizes listed by the bolt size definition repository. That list is
 * loaded once in the constructor and kept as a text set, so later changes to the definitions are
 * not seen by an existing instance.
 */
using ObteRo.Domain.SupportPart;
using ObteRo.Infrastructure.Family;
using Autodesk.Revit.DB;

namespace ObteRo.Infrastructure.SupportPart;

/// <summary>
/// ボルトのFamilySymbolリポジトリ
/// </summary>
internal sealed class BoltFamilySymbolRepository
{
    private const string BoltFamilyName = "Support_Parts_B";

    private readonly RevitFamilySymbolResolver _familySymbolResolver;
    private readonly HashSet<string> _supportedBoltSizes;

    public BoltFamilySymbolRepository(
        RevitFamilySymbolResolver familySymbolResolver,
        IBoltSizeDefinitionRepository boltSizeDefinitionRepository)
    {
        ArgumentNullException.ThrowIfNull(familySymbolResolver);
        ArgumentNullException.ThrowIfNull(boltSizeDefinitionRepository);

        _familySymbolResolver = familySymbolResolver;
        _supportedBoltSizes = BuildSupportedBoltSizes(boltSizeDefinitionRepository.LoadAll());
    }

    public FamilySymbol Get(BoltSizeValueObject boltSize, string fieldLabel)
    {
        ArgumentNullException.ThrowIfNull(boltSize);

        // The same text form of the size serves as the lookup key in the supported set and as the
        // type name passed to ResolveOrLoad.
        var sizeText = BoltSizeValueObject.ToText(boltSize.Value);
        if (_supportedBoltSizes.Contains(sizeText) == false)
        {
            throw new InvalidOperationException(
                $"支持材項目「{fieldLabel}」の値「{sizeText}」は操作処理で未対応です。");
        }

        return _familySymbolResolver.ResolveOrLoad(BoltFamilyName, sizeText);
    }

    private static HashSet<string> BuildSupportedBoltSizes(IReadOnlyList<BoltSpecValueObject> definitions)
    {
        // The set ignores case and collapses duplicate sizes, so two definitions with the same
        // size text count once.
        var supportedBoltSizes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < definitions.Count; i++)
        {
            var definition = definitions[i];
            supportedBoltSizes.Add(BoltSizeValueObject.ToText(definition.Size.Value));
        }

        return supportedBoltSizes;
    }
}
