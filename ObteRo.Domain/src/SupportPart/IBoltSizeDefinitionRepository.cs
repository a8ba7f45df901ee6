/*
 * Loads all bolt specifications as a read-only list.
 */
namespace ObteRo.Domain.SupportPart;

public interface IBoltSizeDefinitionRepository
{
    IReadOnlyList<BoltSpecValueObject> LoadAll();
}
