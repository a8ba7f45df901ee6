/*
 * Evaluates the seismic target scope for a selected busduct. It asks the repository for a
 * traversal starting at that busduct, then returns the domain service's evaluation of that
 * traversal. Both dependencies are injected and null-checked.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.SystemComponent;
using System;

namespace ObteRo.Application.Seismic;

public sealed class SeismicTargetScopeEvaluationApplicationService : ISeismicTargetScopeEvaluationApplicationService
{
    private readonly ISeismicSystemComponentRepository _repository;
    private readonly SeismicTargetScopeEvaluationDomainService _domainService;

    public SeismicTargetScopeEvaluationApplicationService(
        ISeismicSystemComponentRepository repository,
        SeismicTargetScopeEvaluationDomainService domainService)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(domainService);

        _repository = repository;
        _domainService = domainService;
    }

    public SeismicTargetScopeResultValueObject EvaluateScope(ElementIdValueObject selectedBusductId)
    {
        ArgumentNullException.ThrowIfNull(selectedBusductId);

        // The traversal goes straight to the domain service without a null check here.
        var traversal = _repository.GetTraversalFromBusduct(selectedBusductId);
        return _domainService.Evaluate(traversal);
    }
}
