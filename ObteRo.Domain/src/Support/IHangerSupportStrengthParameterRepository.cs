/*
 * Supplies the inputs to a hanger support strength calculation from a support element id: bolt
 * pitch, hanger length, unit weight, steel size definition, hanging bolt, and allowable bending
 * and hanging-bolt stresses. Both stress lookups also take the short- or long-term choice, and the
 * bending lookup also takes the steel material.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.SupportPart;

namespace ObteRo.Domain.Support;

public interface IHangerSupportStrengthParameterRepository
{
    LengthValueObject GetHangerBoltPitchForStrengthCalculation(ElementIdValueObject supportElementId);

    LengthValueObject GetHangerLengthForStrengthCalculation(ElementIdValueObject supportElementId);

    UnitWeightValueObject GetHangerUnitWeightForStrengthCalculation(ElementIdValueObject supportElementId);

    SteelSizeDefinitionValueObject GetHangerSteelSizeDefinitionForStrengthCalculation(ElementIdValueObject supportElementId);

    SteelAllowableStressValueObject GetAllowableBendingStressForStrengthCalculation(
        ElementIdValueObject supportElementId,
        SteelMaterialValueObject material,
        AllowableStressTermEnum term);

    BoltAllowableStressValueObject GetAllowableHangingBoltStressForStrengthCalculation(
        ElementIdValueObject supportElementId,
        AllowableStressTermEnum term);

    HangingBoltEntity GetHangingBoltForStrengthCalculation(ElementIdValueObject supportElementId);
}
