/*
 * Loads the bolt definition as one value object.
 */
namespace ObteRo.Domain.SupportPart;

public interface IBoltDefinitionRepository
{
    BoltDefinitionValueObject Load();
}
