using System;
using System.Collections.Generic;

namespace ObteRo.Domain.SystemComponent;

/// <summary>
/// Value object describing the result of traversing a seismic system.
/// </summary>
public sealed record SeismicSystemComponentTraversalValueObject
{
    /// <summary>
    /// Value object describing the result of traversing a seismic system.
    /// </summary>
    /// <param name="upstreamComponents">The upstream components of the seismic system.</param>
    /// <param name="downstreamComponents">The downstream components of the seismic system.</param>
    /// <param name="hasCeilings">True if any of the traversed elements are ceilings, false otherwise.</param>
    public SeismicSystemComponentTraversalValueObject(
        IReadOnlyList<SeismicSystemComponentEntity> upstreamComponents,
        IReadOnlyList<SeismicSystemComponentEntity> downstreamComponents,
        bool hasCeilings)
    {
        // Both lists must be non-null but may be empty. SelectedComponent reads index 0 of
        // DownstreamComponents when UpstreamComponents is empty, so a traversal with both lists
        // empty has no valid selected component.
        ArgumentNullException.ThrowIfNull(upstreamComponents);
        ArgumentNullException.ThrowIfNull(downstreamComponents);
        // The lists are stored without copying, so later changes to a mutable list passed in show
        // through here. Record equality compares these fields by the lists' own Equals, which for
        // List or array is reference equality.
        UpstreamComponents = upstreamComponents;
        DownstreamComponents = downstreamComponents;
        HasCeilings = hasCeilings;
    }

    /// <summary>
    /// Gets the upstream components of the seismic system.
    /// </summary>
    public IReadOnlyList<SeismicSystemComponentEntity> UpstreamComponents { get; }

    /// <summary>
    /// Gets the downstream components of the seismic system.
    /// </summary>
    public IReadOnlyList<SeismicSystemComponentEntity> DownstreamComponents { get; }

    /// <summary>
    /// Gets the main component of this traversal.
    /// </summary>
    /// <remarks>
    /// This is equal to the first upstream component if available,
    /// otherwise it is the first downstream component.
    /// </remarks>
    public SeismicSystemComponentEntity SelectedComponent =>
        UpstreamComponents.Count > 0
            ? UpstreamComponents[0]
            : DownstreamComponents[0];

    /// <summary>
    /// Gets a value indicating whether any of the traversed elements are ceilings.
    /// </summary>
    public bool HasCeilings { get; }
}
