/*
 * Bundles three per-usage scope decisions (placement, support span and strength) for one element
 * into an immutable record, and the constructor rejects any null decision, so every property is
 * non-null.
 */
using System;

namespace ObteRo.Domain.Seismic;

public sealed record SeismicTargetScopeDecisionValueObject
{
    public SeismicTargetScopeDecisionValueObject(
        SeismicTargetScopeUsageDecisionValueObject placementDecision,
        SeismicTargetScopeUsageDecisionValueObject supportSpanDecision,
        SeismicTargetScopeUsageDecisionValueObject strengthDecision)
    {
        // All three checks run before any assignment, so a null argument throws
        // ArgumentNullException and no partly filled record is created.
        ArgumentNullException.ThrowIfNull(placementDecision);
        ArgumentNullException.ThrowIfNull(supportSpanDecision);
        ArgumentNullException.ThrowIfNull(strengthDecision);

        PlacementDecision = placementDecision;
        SupportSpanDecision = supportSpanDecision;
        StrengthDecision = strengthDecision;
    }

    public SeismicTargetScopeUsageDecisionValueObject PlacementDecision { get; }

    public SeismicTargetScopeUsageDecisionValueObject SupportSpanDecision { get; }

    public SeismicTargetScopeUsageDecisionValueObject StrengthDecision { get; }
}
