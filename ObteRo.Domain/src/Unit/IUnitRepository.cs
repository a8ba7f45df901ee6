/*
 * Declares how routing units are created between joiners, found, removed and given structural
 * parameters; the behaviour lies in the implementations.
 */
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Unit
{
    public interface IUnitRepository
    {
        void SetStructuralParameters(ComponentModel model, WiringSystemValueObject wiringSystem, MaterialValueObject material, RatedCurrentValueObject ratedCurrent, RatedVoltageValueObject ratedVoltage);

        /// <summary>
        /// The new unit is placed between the previous and the newest joiner, at the selected
        /// point, as the given unit type.
        /// </summary>
        RoutingUnitEntity Create(RoutingJoinerEntity previousJoiner, RoutingJoinerEntity newestJoiner, PositionValueObject selectedPoint, UnitTypeEnum unitType);

        void Delete(RoutingUnitEntity entity);

        /// <summary>
        /// Finding by id also needs a connector index and the wiring, material and current values.
        /// </summary>
        RoutingUnitEntity FindById(ElementIdValueObject id, int selectedConnectorIndex, WiringSystemValueObject wiringSystem, MaterialValueObject material, RatedCurrentValueObject ratedCurrent);

        RoutingUnitEntity FindByConnector(ConnectorEntity connector);
    }
}
