/*
 * Angle steel part with no extra state; id, colour, spec and unit weight all go to
 * SteelPartEntity.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.SupportPart;

public sealed class AngleEntity
    : SteelPartEntity
{
    public AngleEntity(
        ElementIdValueObject id,
        RgbColorValueObject color,
        SteelSpecValueObject spec,
        UnitWeightValueObject unitWeight)
        : base(id, color, spec, unitWeight)
    {
    }
}
