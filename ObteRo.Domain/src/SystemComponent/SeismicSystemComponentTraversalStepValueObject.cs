using System;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.SystemComponent;

/// <summary>
/// Value object describing one step in a seismic system's traversal.
/// </summary>
public sealed record SeismicSystemComponentTraversalStepValueObject
{
    /// <summary>
    /// Value object describing one step in a seismic system's traversal.
    /// </summary>
    /// <param name="component">Seismic system component traversed in this step.</param>
    /// <param name="connectorId">ID of the system's connector whose connection with another connector triggered this step.</param>
    /// <param name="previousElementId">The Element ID of the previous seismic system component.</param>
    public SeismicSystemComponentTraversalStepValueObject(
        SeismicSystemComponentEntity component,
        int connectorId,
        ElementIdValueObject previousElementId)
    {
        // Only the component is null-checked. ConnectorId accepts any int, including zero or
        // negatives, and PreviousElementId is stored as given.
        ArgumentNullException.ThrowIfNull(component);
        // Record equality compares Component using the entity's own Equals. Two steps are equal
        // only if that matches and ConnectorId and PreviousElementId also match.
        Component = component;
        ConnectorId = connectorId;
        PreviousElementId = previousElementId;
    }

    /// <summary>
    /// Gets the seismic system component traversed in this step.
    /// </summary>
    public SeismicSystemComponentEntity Component { get; }

    /// <summary>
    /// Gets the ID of the system's connector whose connection with another connector triggered this step.
    /// </summary>
    public int ConnectorId { get; }

    /// <summary>
    /// Gets the Element ID of the previous seismic system component.
    /// </summary>
    public ElementIdValueObject PreviousElementId { get; }
}
