/*
 * Saves a support with its structure selection and returns the saved element's id.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.SupportPart;

namespace ObteRo.Domain.Support;

public interface ISupportRepository
{
    ElementIdValueObject Save(SupportEntity support, SupportStructureSelectionValueObject selection);
}
