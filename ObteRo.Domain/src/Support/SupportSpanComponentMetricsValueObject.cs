/*
 * Precomputes per-component lengths and running sums along an ordered list of system components,
 * then answers start and end offset queries for a scope. The constructor treats negative FdLength
 * as zero and builds two series: a strength series over every component, and a support-span series
 * that keeps only components in the given support-span scope. Both resolve methods pass one series
 * to ResolveOffsets. ResolveOffsets finds the first and last in-scope components with positive
 * length, and moves a bound to that component's midpoint when the component is a
 * horizontal-to-vertical transition.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

/// <summary>
/// 지지경간 계산을 위한 시스템 부재 메트릭 캐시.
/// </summary>
public sealed record SupportSpanComponentMetricsValueObject
{
    public SupportSpanComponentMetricsValueObject(
        IReadOnlyList<SupportSpanSystemComponentValueObject> components,
        ISet<ElementIdValueObject> supportSpanScope)
    {
        ArgumentNullException.ThrowIfNull(components);
        ArgumentNullException.ThrowIfNull(supportSpanScope);

        var length = components.Count;
        // ResolveOffsets indexes Components by the same position as every other array here, so the
        // input order must be kept.
        Components = [.. components];
        var elementIds = new ElementIdValueObject[length];
        var isVertical = new bool[length];
        var fdLengths = new double[length];
        var strengthLengths = new double[length];
        var supportSpanLengths = new double[length];
        // Prefix arrays hold length+1 entries: entry i is the summed length of all components
        // before i, so entry 0 is 0 and the last entry is the total.
        var strengthPrefix = new double[length + 1];
        var supportSpanPrefix = new double[length + 1];

        for (var index = 0; index < length; index++)
        {
            var component = components[index];
            // Treating negative lengths as zero keeps both prefix sums non-decreasing.
            var fdLength = Math.Max(0, component.FdLength);
            // Out-of-scope components keep their slot with length zero, so support-span positions
            // stay aligned with strength positions.
            var supportSpanLength = supportSpanScope.Contains(component.ElementId) ? fdLength : 0d;

            strengthLengths[index] = fdLength;
            supportSpanLengths[index] = supportSpanLength;
            strengthPrefix[index + 1] = strengthPrefix[index] + fdLength;
            supportSpanPrefix[index + 1] = supportSpanPrefix[index] + supportSpanLength;
            elementIds[index] = component.ElementId;
            isVertical[index] = component.IsVerticalLayout;
            fdLengths[index] = fdLength;
        }

        ComponentElementIds = [.. elementIds];
        ComponentIsVertical = [.. isVertical];
        ComponentFdLengths = [.. fdLengths];
        StrengthLengths = [.. strengthLengths];
        SupportSpanLengths = [.. supportSpanLengths];
        StrengthPrefix = [.. strengthPrefix];
        SupportSpanPrefix = [.. supportSpanPrefix];
        TotalStrengthLength = strengthPrefix[length];
        TotalSupportSpanLength = supportSpanPrefix[length];
    }

    public ImmutableArray<SupportSpanSystemComponentValueObject> Components { get; }
    public ImmutableArray<ElementIdValueObject> ComponentElementIds { get; }
    public ImmutableArray<bool> ComponentIsVertical { get; }
    public ImmutableArray<double> ComponentFdLengths { get; }
    public ImmutableArray<double> StrengthLengths { get; }
    public ImmutableArray<double> SupportSpanLengths { get; }
    public ImmutableArray<double> StrengthPrefix { get; }
    public ImmutableArray<double> SupportSpanPrefix { get; }
    public double TotalStrengthLength { get; }
    public double TotalSupportSpanLength { get; }

    public (double start, double end) ResolveStrengthOffsets(ISet<ElementIdValueObject> strengthScope)
    {
        ArgumentNullException.ThrowIfNull(strengthScope);
        return ResolveOffsets(
            StrengthLengths,
            StrengthPrefix,
            strengthScope,
            TotalStrengthLength);
    }

    public (double start, double end) ResolveSupportSpanOffsets(ISet<ElementIdValueObject> supportSpanScope)
    {
        ArgumentNullException.ThrowIfNull(supportSpanScope);
        return ResolveOffsets(
            SupportSpanLengths,
            SupportSpanPrefix,
            supportSpanScope,
            TotalSupportSpanLength);
    }

    private (double start, double end) ResolveOffsets(
        IReadOnlyList<double> lengths,
        IReadOnlyList<double> prefix,
        ISet<ElementIdValueObject> scope,
        double totalLength)
    {
        var start = 0d;
        var end = totalLength;
        var firstIndex = FindFirstScopeIndex(lengths, scope);

        // Example: lengths 2, 4, 3 give prefix 0, 2, 6, 9; if index 1 is the first in-scope
        // component and a transition, start = 2 + 4 * 0.5 = 4.
        if (firstIndex >= 0 && lengths[firstIndex] > 0 && Components[firstIndex].IsHorizontalToVerticalTransition)
        {
            start = prefix[firstIndex] + lengths[firstIndex] * 0.5;
        }

        var lastIndex = FindLastScopeIndex(lengths, scope);
        if (lastIndex >= 0 && lengths[lastIndex] > 0 && Components[lastIndex].IsHorizontalToVerticalTransition)
        {
            end = prefix[lastIndex] + lengths[lastIndex] * 0.5;
        }

        // When no component qualifies the result stays (0, total). When first and last are the
        // same transition component, both bounds land on its midpoint and the range has zero
        // length.
        start = Math.Clamp(start, 0, totalLength);
        end = Math.Clamp(end, 0, totalLength);
        // Guarantees 0 <= start <= end <= total even if the adjusted bounds cross.
        if (end < start)
        {
            end = start;
        }

        return (start, end);
    }

    /// <summary>
    /// Zero-length entries are skipped, so a component dropped from the support-span series never
    /// bounds a range, even if the query scope contains it; returns -1 when nothing matches.
    /// </summary>
    private int FindFirstScopeIndex(IReadOnlyList<double> lengths, ISet<ElementIdValueObject> scope)
    {
        for (var i = 0; i < ComponentElementIds.Length; i++)
        {
            if (lengths[i] <= 0)
            {
                continue;
            }

            if (!scope.Contains(ComponentElementIds[i]))
            {
                continue;
            }

            return i;
        }

        return -1;
    }

    private int FindLastScopeIndex(IReadOnlyList<double> lengths, ISet<ElementIdValueObject> scope)
    {
        // Same test as FindFirstScopeIndex, scanning from the last component backwards.
        for (var i = ComponentElementIds.Length - 1; i >= 0; i--)
        {
            if (lengths[i] <= 0)
            {
                continue;
            }

            if (!scope.Contains(ComponentElementIds[i]))
            {
                continue;
            }

            return i;
        }

        return -1;
    }
}
