/*
 * Holds the outcome of a seismic target-scope evaluation: a per-element decision map, four
 * element-id collections labelled color, placement, support span and strength, and a ceiling flag.
 * The constructor rejects null collections, and GetDecisionOrNull looks an element up in the map,
 * returning null for an unknown id instead of throwing.
 */
using List = System.Collections.Generic;
using System;

namespace ObteRo.Domain.Seismic;

public sealed record SeismicTargetScopeResultValueObject
{
    /// <summary>
    /// The List alias names the System.Collections.Generic namespace, so List:: qualifies its
    /// interfaces. hasCeilings is a plain bool and needs no null check.
    /// </summary>
    public SeismicTargetScopeResultValueObject(
        List::IReadOnlyDictionary<Instance.ElementIdValueObject, SeismicTargetScopeDecisionValueObject> decisions,
        List::IReadOnlyCollection<Instance.ElementIdValueObject> colorScopeComponentIds,
        List::IReadOnlyCollection<Instance.ElementIdValueObject> placementScopeComponentIds,
        List::IReadOnlyCollection<Instance.ElementIdValueObject> supportSpanScopeComponentIds,
        List::IReadOnlyCollection<Instance.ElementIdValueObject> strengthScopeComponentIds,
        bool hasCeilings)
    {
        ArgumentNullException.ThrowIfNull(decisions);
        ArgumentNullException.ThrowIfNull(colorScopeComponentIds);
        ArgumentNullException.ThrowIfNull(placementScopeComponentIds);
        ArgumentNullException.ThrowIfNull(supportSpanScopeComponentIds);
        ArgumentNullException.ThrowIfNull(strengthScopeComponentIds);

        // The collections are stored as given, not copied, so their contents are whatever the
        // caller passed.
        Decisions = decisions;
        ColorScopeComponentIds = colorScopeComponentIds;
        PlacementScopeComponentIds = placementScopeComponentIds;
        SupportSpanScopeComponentIds = supportSpanScopeComponentIds;
        StrengthScopeComponentIds = strengthScopeComponentIds;
        HasCeilings = hasCeilings;
    }

    public List::IReadOnlyDictionary<Instance.ElementIdValueObject, SeismicTargetScopeDecisionValueObject> Decisions { get; }

    public List::IReadOnlyCollection<Instance.ElementIdValueObject> ColorScopeComponentIds { get; }

    public List::IReadOnlyCollection<Instance.ElementIdValueObject> PlacementScopeComponentIds { get; }

    public List::IReadOnlyCollection<Instance.ElementIdValueObject> SupportSpanScopeComponentIds { get; }

    public List::IReadOnlyCollection<Instance.ElementIdValueObject> StrengthScopeComponentIds { get; }

    public bool HasCeilings { get; }

    /// <summary>
    /// Returns the decision for elementId when Decisions holds that key, otherwise null. Key
    /// matching uses the dictionary's own comparer, and a null elementId throws before the lookup.
    /// </summary>
    public SeismicTargetScopeDecisionValueObject? GetDecisionOrNull(Instance.ElementIdValueObject elementId)
    {
        ArgumentNullException.ThrowIfNull(elementId);

        return Decisions.TryGetValue(elementId, out SeismicTargetScopeDecisionValueObject? decision)
            ? decision
            : null;
    }
}
