/*
 * Declares lookup of an uncategorized component by element id and connector index.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.UncategorizedComponent
{
    public interface IUncategorizedComponentRepository
    {
        UncategorizedComponentEntity FindById(ElementIdValueObject id, int connectorIndex);
    }
}
