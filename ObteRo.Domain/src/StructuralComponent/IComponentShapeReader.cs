/*
 * Reads the component shape of an element by its id.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.StructuralComponent;

public interface IComponentShapeReader
{
    ComponentShape GetComponentShape(ElementIdValueObject elementId);
}
