/*
 * Declares a lookup that takes one traversal step and returns the next.
 */
namespace ObteRo.Domain.SystemComponent
{
    public interface ISeismicSystemComponentTraversalRepository
    {
        SeismicSystemComponentTraversalStepValueObject GetNextStep(SeismicSystemComponentTraversalStepValueObject currentStep);
    }
}
