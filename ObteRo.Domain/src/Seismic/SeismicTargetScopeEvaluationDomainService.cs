/*
 * Decides, for each component upstream and downstream of a selected one, whether it counts for
 * placement, support span and strength checks. Two scopes are built first. The color scope walks
 * each side in order, stops at the first component that meets a ceiling, and cuts everything from
 * a busduct that turns away from the selected direction. The calc scope only stops at a ceiling.
 * The main loop then reads each component's memberships and vertical flag to fill the eligibility
 * and normalization sets and a per-element decision record, and returns them together with the
 * ceiling flag.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.SystemComponent;

namespace ObteRo.Domain.Seismic;

public sealed class SeismicTargetScopeEvaluationDomainService
{
    public SeismicTargetScopeResultValueObject Evaluate(SeismicSystemComponentTraversalValueObject traversalResult)
    {
        ArgumentNullException.ThrowIfNull(traversalResult);

        Dictionary<ElementIdValueObject, SeismicTargetScopeDecisionValueObject> targetScopeDecisions = new Dictionary<ElementIdValueObject, SeismicTargetScopeDecisionValueObject>();
        HashSet<ElementIdValueObject> colorScopeIds = new HashSet<ElementIdValueObject>();
        HashSet<ElementIdValueObject> directionChangeExcludedIds = new HashSet<ElementIdValueObject>();
        HashSet<ElementIdValueObject> calcScopeIds = new HashSet<ElementIdValueObject>();
        HashSet<ElementIdValueObject> colorEligibleIds = new HashSet<ElementIdValueObject>();
        HashSet<ElementIdValueObject> colorNormalizationTargetIds = new HashSet<ElementIdValueObject>();
        HashSet<ElementIdValueObject> calcNormalizationTargetIds = new HashSet<ElementIdValueObject>();
        HashSet<ElementIdValueObject> calcEligibleIds = new HashSet<ElementIdValueObject>();

        // Upstream components come first, then downstream. An element listed on both sides still
        // gets one dictionary entry, because the indexer assignment below overwrites by key.
        List<SeismicSystemComponentEntity> allComponents = [.. traversalResult.UpstreamComponents, .. traversalResult.DownstreamComponents];
        DirectionEnum selectedLayoutDirection = traversalResult.SelectedComponent.LayoutDirection;

        // Each side is filtered in its own call, so a ceiling stop or direction change upstream
        // does not cut the downstream walk. Both calls add into the same shared sets.
        AddColorScopeWithFilters(traversalResult.UpstreamComponents, colorScopeIds, directionChangeExcludedIds, selectedLayoutDirection, traversalResult.HasCeilings);
        AddColorScopeWithFilters(traversalResult.DownstreamComponents, colorScopeIds, directionChangeExcludedIds, selectedLayoutDirection, traversalResult.HasCeilings);
        AddCalcScopeWithCeilingFilter(traversalResult.UpstreamComponents, calcScopeIds, traversalResult.HasCeilings);
        AddCalcScopeWithCeilingFilter(traversalResult.DownstreamComponents, calcScopeIds, traversalResult.HasCeilings);

        foreach (SeismicSystemComponentEntity component in allComponents)
        {
            ElementIdValueObject elementId = component.ElementId;
            bool isInColorScope = colorScopeIds.Contains(elementId);
            bool isInCalcScope = calcScopeIds.Contains(elementId);
            bool isDirectionChangeExcluded = directionChangeExcludedIds.Contains(elementId);
            bool isVerticalLayout = component.IsVerticalLayout;

            // Vertical components remain eligible but are left out of the normalization sets.
            if (isInColorScope)
            {
                colorEligibleIds.Add(elementId);
                if (isVerticalLayout == false)
                {
                    colorNormalizationTargetIds.Add(elementId);
                }
            }

            if (isInCalcScope)
            {
                calcEligibleIds.Add(elementId);
                if (isVerticalLayout == false)
                {
                    calcNormalizationTargetIds.Add(elementId);
                }
            }

            // Placement depends on the color scope, while support span and strength depend on the
            // calc scope.
            SeismicTargetScopeUsageDecisionValueObject placementDecision = BuildPlacementDecision(isInColorScope, isDirectionChangeExcluded);
            SeismicTargetScopeUsageDecisionValueObject supportSpanDecision = BuildSupportSpanDecision(isInCalcScope, isVerticalLayout);
            SeismicTargetScopeUsageDecisionValueObject strengthDecision = BuildStrengthDecision(isInCalcScope);
            SeismicTargetScopeDecisionValueObject decision = new SeismicTargetScopeDecisionValueObject(placementDecision, supportSpanDecision, strengthDecision);
            targetScopeDecisions[elementId] = decision;
        }

        return new SeismicTargetScopeResultValueObject(
            targetScopeDecisions,
            colorEligibleIds,
            colorNormalizationTargetIds,
            calcNormalizationTargetIds,
            calcEligibleIds,
            traversalResult.HasCeilings);
    }

    /// <summary>
    /// A component outside color scope gets OutsideDirectionChangeJoiner if the direction filter
    /// excluded it, otherwise OutsideFirstSlabContact.
    /// </summary>
    private static SeismicTargetScopeUsageDecisionValueObject BuildPlacementDecision(bool isInColorScope, bool isDirectionChangeExcluded)
    {
        if (isInColorScope == false)
        {
            SeismicOutOfScopeReasonEnum reason = isDirectionChangeExcluded ? SeismicOutOfScopeReasonEnum.OutsideDirectionChangeJoiner : SeismicOutOfScopeReasonEnum.OutsideFirstSlabContact;
            return new SeismicTargetScopeUsageDecisionValueObject(false, reason);
        }

        return new SeismicTargetScopeUsageDecisionValueObject(true);
    }

    /// <summary>
    /// Being outside calc scope is checked before layout, so a vertical component beyond a ceiling
    /// reports OutsideFirstSlabContact rather than VerticalLayout.
    /// </summary>
    private static SeismicTargetScopeUsageDecisionValueObject BuildSupportSpanDecision(bool isInCalcScope, bool isVertical)
    {
        if (isInCalcScope == false)
        {
            return new SeismicTargetScopeUsageDecisionValueObject(false, SeismicOutOfScopeReasonEnum.OutsideFirstSlabContact);
        }

        if (isVertical)
        {
            return new SeismicTargetScopeUsageDecisionValueObject(false, SeismicOutOfScopeReasonEnum.VerticalLayout);
        }

        return new SeismicTargetScopeUsageDecisionValueObject(true);
    }

    /// <summary>
    /// Layout is ignored here, so an in-scope vertical component passes strength while failing
    /// support span.
    /// </summary>
    private static SeismicTargetScopeUsageDecisionValueObject BuildStrengthDecision(bool isInCalcScope)
    {
        if (isInCalcScope == false)
        {
            return new SeismicTargetScopeUsageDecisionValueObject(false, SeismicOutOfScopeReasonEnum.OutsideFirstSlabContact);
        }

        return new SeismicTargetScopeUsageDecisionValueObject(true);
    }

    private static void AddColorScopeWithFilters(
        IReadOnlyList<SeismicSystemComponentEntity> components,
        HashSet<ElementIdValueObject> colorScopeIds,
        HashSet<ElementIdValueObject> directionChangeExcludedIds,
        DirectionEnum selectedLayoutDirection,
        bool hasCeilings)
    {
        // Walk state is local to one side: the flag latches at the first direction-changing
        // busduct, and the id remembers the most recent component added on this side.
        bool isAfterDirectionChange = false;
        ElementIdValueObject? lastIncludedElementId = null;

        foreach (SeismicSystemComponentEntity component in components)
        {
            // After a direction change, every later component goes to the excluded set without a
            // ceiling check. Its placement reason therefore becomes OutsideDirectionChangeJoiner.
            if (isAfterDirectionChange)
            {
                directionChangeExcludedIds.Add(component.ElementId);
                continue;
            }

            // The walk ends here. The ceiling component and everything after it are recorded in
            // neither set, so their placement reason is OutsideFirstSlabContact.
            if (hasCeilings && component.IntersectsCeiling)
            {
                return;
            }

            if (IsDirectionChangingBusduct(component, selectedLayoutDirection))
            {
                // Example: for A, B, C where C is a busduct running in another direction, A and B
                // enter the color scope, then B is taken back out and excluded along with C,
                // leaving only A. If the busduct comes first, nothing is removed.
                if (lastIncludedElementId != null)
                {
                    colorScopeIds.Remove(lastIncludedElementId);
                    directionChangeExcludedIds.Add(lastIncludedElementId);
                }

                isAfterDirectionChange = true;
                directionChangeExcludedIds.Add(component.ElementId);
                continue;
            }

            colorScopeIds.Add(component.ElementId);
            lastIncludedElementId = component.ElementId;
        }
    }

    /// <summary>
    /// This uses the same ceiling stop as the color walk but has no direction check. On each side
    /// the calc scope therefore contains every color-scope element.
    /// </summary>
    private static void AddCalcScopeWithCeilingFilter(IReadOnlyList<SeismicSystemComponentEntity> components, HashSet<ElementIdValueObject> calcScopeIds, bool hasCeilings)
    {
        foreach (SeismicSystemComponentEntity component in components)
        {
            if (hasCeilings && component.IntersectsCeiling)
            {
                return;
            }

            calcScopeIds.Add(component.ElementId);
        }
    }

    /// <summary>
    /// Only horizontal busducts whose direction differs from the selected component's direction
    /// count. Vertical busducts and non-busduct parts never trigger the cut.
    /// </summary>
    private static bool IsDirectionChangingBusduct(SeismicSystemComponentEntity component, DirectionEnum selectedLayoutDirection)
    {
        if (component.IsBusductComponent == false)
        {
            return false;
        }
        if (component.IsVerticalLayout)
        {
            return false;
        }

        return component.LayoutDirection != selectedLayoutDirection;
    }
}
