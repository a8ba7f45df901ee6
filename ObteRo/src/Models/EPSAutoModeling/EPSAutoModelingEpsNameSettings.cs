/*
 * Carries a single maximum unit count, fixed once initialized.
 */
namespace ObteRo.Models.EPSAutoModeling;

internal sealed class EPSAutoModelingEpsNameSettings
{
    public int MaxUnits { get; init; }
}
