/*
 * Finds the steel definition for a given steel material.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.SupportPart;

namespace ObteRo.Domain.Support;

public interface ISteelDefinitionRepository
{
    SteelDefinitionValueObject FindDefinition(SteelMaterialValueObject material);
}
