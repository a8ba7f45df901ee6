/*
 * Reads the component type category of an element by its id.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.StructuralComponent;

public interface IComponentTypeReader
{
    ComponentType GetComponentType(ElementIdValueObject elementId);
}
