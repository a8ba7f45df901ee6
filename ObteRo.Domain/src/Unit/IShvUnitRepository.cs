/*
 * Adds an operation lengthening a unit's arm at a connector by millimetres.
 */
namespace ObteRo.Domain.Unit
{
    public interface IShvUnitRepository : IUnitRepository
    {
        ShvRoutingUnitEntity ExtendArm(ShvRoutingUnitEntity unit, int targetConnectorIndex, double additionalLengthMm);
    }
}
