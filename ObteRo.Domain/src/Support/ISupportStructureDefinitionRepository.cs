/*
 * Loads every support structure definition as a read-only list.
 */
namespace ObteRo.Domain.Support;

public interface ISupportStructureDefinitionRepository
{
    IReadOnlyList<SupportStructureDefinitionValueObject> LoadAll();
}
