/*
 * Allows editing for every component model except SHV.
 */
namespace ObteRo.Domain.StructuralComponent;

public static class WiringMethodEditabilityDomainService
{
    public static bool CanEdit(ComponentModel model)
    {
        return model != ComponentModel.SHV;
    }
}
