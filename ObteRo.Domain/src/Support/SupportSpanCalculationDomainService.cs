/*
 * Computes support span results for one system. It narrows the system's components to the strength
 * scope, measures those components once, and resolves start and end offsets for the strength range
 * and the support span range. It then estimates where the supports attach and builds hanger
 * results followed by seismic results, both from the same metrics and offsets.
 */
using System;
using System.Collections.Generic;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public sealed class SupportSpanCalculationDomainService
{
    private readonly SupportSpanAttachmentEstimationDomainService _attachmentEstimationService = new();

    public IReadOnlyList<SupportSpanCalculationResultValueObject> Calculate(SupportSpanCalculationConditionValueObject condition)
    {
        ArgumentNullException.ThrowIfNull(condition);

        // The scope ids go into hash sets, so duplicate ids in the condition collapse to one entry
        // and lookups are fast.
        HashSet<ElementIdValueObject> spanScopeSet = new(condition.SupportSpanScopeComponentIds);
        HashSet<ElementIdValueObject> strengthScopeSet = new(condition.StrengthScopeComponentIds);
        IReadOnlyList<SupportSpanSystemComponentValueObject> filteredComponents =
            condition.System.FilterComponentsByScope(strengthScopeSet);
        // With no component in the strength scope there is nothing to measure, so an empty list is
        // returned before metrics or attachments are built.
        if (filteredComponents.Count == 0)
        {
            return Array.Empty<SupportSpanCalculationResultValueObject>();
        }

        SupportSpanComponentMetricsValueObject metrics =
            new(filteredComponents, spanScopeSet);
        (double strengthStartOffset, double strengthEndOffset) = metrics.ResolveStrengthOffsets(strengthScopeSet);
        (double supportSpanStartOffset, double supportSpanEndOffset) = metrics.ResolveSupportSpanOffsets(spanScopeSet);

        // Attachments are estimated from all of the system's supports, but only against the
        // filtered components and the span scope.
        SupportSpanAttachmentCollectionValueObject attachmentCollection = new(
            _attachmentEstimationService.BuildAttachments(
                condition.System.Supports,
                filteredComponents,
                spanScopeSet));

        List<SupportSpanCalculationResultValueObject> results = new();
        results.AddRange(attachmentCollection.BuildResultsForType(
            SupportSpanSupportTypeEnum.Hanger,
            metrics.StrengthLengths,
            metrics.SupportSpanLengths,
            metrics.StrengthPrefix,
            metrics.SupportSpanPrefix,
            strengthStartOffset,
            strengthEndOffset,
            supportSpanStartOffset,
            supportSpanEndOffset,
            metrics.ComponentElementIds,
            metrics.ComponentIsVertical,
            metrics.ComponentFdLengths));

        // Seismic results are appended after hanger results, so the returned list holds every
        // hanger result first.
        results.AddRange(attachmentCollection.BuildResultsForType(
            SupportSpanSupportTypeEnum.Seismic,
            metrics.StrengthLengths,
            metrics.SupportSpanLengths,
            metrics.StrengthPrefix,
            metrics.SupportSpanPrefix,
            strengthStartOffset,
            strengthEndOffset,
            supportSpanStartOffset,
            supportSpanEndOffset,
            metrics.ComponentElementIds,
            metrics.ComponentIsVertical,
            metrics.ComponentFdLengths));

        return results;
    }
}
