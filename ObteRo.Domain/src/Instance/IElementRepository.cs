/*
 * Deletes a model element by its id.
 */
namespace ObteRo.Domain.Instance;

public interface IElementRepository
{
    void Delete(ElementIdValueObject elementId);
}
