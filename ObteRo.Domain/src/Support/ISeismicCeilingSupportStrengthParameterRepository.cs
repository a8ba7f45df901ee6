/*
 * Supplies the inputs to a seismic ceiling support strength calculation from a support element id,
 * in vertical and horizontal pairs: steel unit weight, steel length and steel size definition. The
 * allowable bending stress lookup also takes the steel material and the short- or long-term
 * choice, and it returns a different value type than the hanger repository's bending lookup.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.SupportPart;

namespace ObteRo.Domain.Support;

public interface ISeismicCeilingSupportStrengthParameterRepository
{
    UnitWeightValueObject GetVerticalSteelUnitWeightForStrengthCalculation(ElementIdValueObject supportElementId);

    UnitWeightValueObject GetHorizontalSteelUnitWeightForStrengthCalculation(ElementIdValueObject supportElementId);

    LengthValueObject GetVerticalSteelLengthForStrengthCalculation(ElementIdValueObject supportElementId);

    LengthValueObject GetHorizontalSteelLengthForStrengthCalculation(ElementIdValueObject supportElementId);

    SteelSizeDefinitionValueObject GetVerticalSteelSizeDefinitionForStrengthCalculation(ElementIdValueObject supportElementId);

    SteelSizeDefinitionValueObject GetHorizontalSteelSizeDefinitionForStrengthCalculation(ElementIdValueObject supportElementId);

    AllowableBendingStressValueObject GetAllowableBendingStressForStrengthCalculation(
        ElementIdValueObject supportElementId,
        SteelMaterialValueObject material,
        AllowableStressTermEnum term);
}
