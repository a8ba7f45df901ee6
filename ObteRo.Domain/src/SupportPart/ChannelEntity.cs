/*
 * Marks a steel part as a channel; it adds no state and hands every argument unchanged to
 * SteelPartEntity.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.SupportPart;

public sealed class ChannelEntity : SteelPartEntity
{
    public ChannelEntity(
        ElementIdValueObject id,
        RgbColorValueObject color,
        SteelSpecValueObject spec,
        UnitWeightValueObject unitWeight)
        : base(id, color, spec, unitWeight)
    {
    }
}
