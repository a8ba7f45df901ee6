/*
 * Anchor bolt part that adds a bolt count; id, colour and spec are handled by BoltPartEntity.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.SupportPart;

public sealed class AnchorBoltEntity
    : BoltPartEntity
{
    public int Count { get; }

    public AnchorBoltEntity(
        ElementIdValueObject id,
        RgbColorValueObject color,
        BoltSpecValueObject spec,
        int count)
        : base(id, color, spec)
    {
        // A count of zero is allowed; only negative counts throw.
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(count),
                "ボルト本数は0以上である必要があります。");
        }

        Count = count;
    }
}
