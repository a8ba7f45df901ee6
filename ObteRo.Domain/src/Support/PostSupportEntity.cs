/*
 * A support entity kind that adds nothing of its own; id, position and color go unchanged to the
 * SupportEntity base.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public sealed class PostSupportEntity : SupportEntity
{
    public PostSupportEntity(
        ElementIdValueObject id,
        PositionValueObject position,
        RgbColorValueObject color)
        : base(id, position, color)
    {
    }
}
