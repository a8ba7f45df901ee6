/*
 * Repository for routing joiners: it sets structural parameters, creates a joiner of a given type
 * at a position, rotates it, deletes it, and finds joiners by id or by connector.
 */
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Joiner;

public interface IJoinerRepository
{
    /// <summary>
    /// Model, wiring system, material, rated current and rated voltage are set together in one
    /// call, not one at a time.
    /// </summary>
    void SetStructuralParameters(ComponentModel model, WiringSystemValueObject wiringSystem, MaterialValueObject material, RatedCurrentValueObject ratedCurrent, RatedVoltageValueObject ratedVoltage);

    RoutingJoinerEntity Create(PositionValueObject position, JoinerTypeEnum joinerType);

    /// <summary>
    /// Returns a joiner entity as the result of the rotation, rather than returning nothing.
    /// </summary>
    RoutingJoinerEntity Rotate(RoutingJoinerEntity entity, RotationValueObject rotation);

    void Delete(RoutingJoinerEntity entity);

    /// <summary>
    /// The result is nullable; this lookup also takes a selected connector index and electrical
    /// attributes, while FindByConnector takes only the connector.
    /// </summary>
    RoutingJoinerEntity? FindById(ElementIdValueObject id, int selectedConnectorIndex, WiringSystemValueObject wiringSystem, MaterialValueObject material, RatedCurrentValueObject ratedCurrent);

    RoutingJoinerEntity? FindByConnector(ConnectorEntity connector);
}
