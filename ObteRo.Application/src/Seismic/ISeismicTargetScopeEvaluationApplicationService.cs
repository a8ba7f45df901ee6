using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;

namespace ObteRo.Application.Seismic;

/// <summary>
/// Finds which connected parts a seismic check must cover, starting from one selected busduct.
/// </summary>
public interface ISeismicTargetScopeEvaluationApplicationService
{
    SeismicTargetScopeResultValueObject EvaluateScope(ElementIdValueObject selectedBusductId);
}
