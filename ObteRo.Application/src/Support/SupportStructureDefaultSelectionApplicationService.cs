/*
 * Builds the default field selections with the domain service and validates them against the given
 * structure definitions before returning them. The domain service is created here rather than
 * injected, so each instance of this service has its own.
 */
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

public sealed class SupportStructureDefaultSelectionApplicationService
{
    private readonly SupportStructureDefaultSelectionDomainService _domainService;

    public SupportStructureDefaultSelectionApplicationService()
    {
        _domainService = new SupportStructureDefaultSelectionDomainService();
    }

    public Dictionary<string, Dictionary<string, string>> LoadDefaults(
        IReadOnlyList<SupportStructureDefinitionValueObject> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);

        var defaults = _domainService.CreateDefaults();
        _domainService.ValidateDefaults(definitions, defaults);
        return defaults;
    }
}
