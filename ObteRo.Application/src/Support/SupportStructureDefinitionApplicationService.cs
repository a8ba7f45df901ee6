/*
 * Returns the support structure definitions from the injected repository's LoadAll as they come,
 * with no filtering or caching here.
 */
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

public sealed class SupportStructureDefinitionApplicationService
{
    private readonly ISupportStructureDefinitionRepository _repository;

    public SupportStructureDefinitionApplicationService(ISupportStructureDefinitionRepository repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        _repository = repository;
    }

    public IReadOnlyList<SupportStructureDefinitionValueObject> LoadAll()
    {
        return _repository.LoadAll();
    }
}
