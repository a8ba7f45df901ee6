/*
 * Triangle bracket support that adds no state or behaviour; id, position and colour go to
 * SupportEntity.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public sealed class TriangleBracketSupportEntity
    : SupportEntity
{
    public TriangleBracketSupportEntity(
        ElementIdValueObject id,
        PositionValueObject position,
        RgbColorValueObject color)
        : base(id, position, color)
    {
    }
}
