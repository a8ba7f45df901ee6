/*
 * Adds a call that lengthens one arm of a ShvRoutingJoinerEntity, chosen by connector index, by a
 * length in millimetres.
 */
using ObteRo.Domain.Geometry;

namespace ObteRo.Domain.Joiner;

public interface IShvJoinerRepository : IJoinerRepository
{
    ShvRoutingJoinerEntity ExtendArm(ShvRoutingJoinerEntity joiner, int targetConnectorIndex, double additionalLengthMm);
}
