/*
 * Reads the component model value of an element by its id.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.StructuralComponent;

public interface IComponentModelReader
{
    ComponentModel GetComponentModel(ElementIdValueObject elementId);
}
