/*
 * Loads all steel size definitions as a read-only list.
 */
namespace ObteRo.Domain.SupportPart;

public interface ISteelSizeDefinitionRepository
{
    IReadOnlyList<SteelSizeDefinitionValueObject> LoadAll();
}
