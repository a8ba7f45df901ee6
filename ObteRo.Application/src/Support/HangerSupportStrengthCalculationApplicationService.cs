/*
 * Computes the strength values of a hanger-type support and judges them against allowable
 * stresses, with the support named by its element id. Every per-support input is read from the
 * injected repository: hanger length and unit weight, bolt pitch, steel size, hanging bolt and
 * allowable stresses. The calculations form a chain. Hanger weight feeds the static load, the
 * static load feeds the seismic load, and those two plus the bolt pitch give the bending moment,
 * which with the section modulus gives the bending stress.
 * EvaluateMemberStrengthDecisionsForColoring runs the chain once and returns a bending-stress
 * decision and a hanging-bolt tensile-stress decision. The repository is the only state the class
 * holds, so the public methods carry no required call order.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.Support;
using ObteRo.Domain.SupportPart;

namespace ObteRo.Application.Support;

/// <summary>
/// CalculationType reports HangerSupport, which tells this implementation of the support-type
/// strength interface apart from others.
/// </summary>
public sealed class HangerSupportStrengthCalculationApplicationService : ISupportTypeStrengthCalculationApplicationService
{
    /// <summary>
    /// Every lookup on this repository is keyed by the support element id, so all values in one
    /// calculation describe the same support.
    /// </summary>
    private readonly IHangerSupportStrengthParameterRepository _repository;

    public SupportStrengthCalculationTypeEnum CalculationType => SupportStrengthCalculationTypeEnum.HangerSupport;

    public HangerSupportStrengthCalculationApplicationService(IHangerSupportStrengthParameterRepository repository)
    {
        ArgumentNullException.ThrowIfNull(repository);

        _repository = repository;
    }

    /// <summary>
    /// Hanger length and unit weight are looked up separately for the same id, and the weight
    /// object is built from the pair.
    /// </summary>
    public WeightValueObject CalculateHangerWeightForStrengthCalculation(ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        LengthValueObject hangerLength = _repository.GetHangerLengthForStrengthCalculation(
            supportElementId);

        return new WeightValueObject(
            _repository.GetHangerUnitWeightForStrengthCalculation(supportElementId),
            hangerLength);
    }

    public LengthValueObject CalculateHangerBoltPitchForStrengthCalculation(ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        return _repository.GetHangerBoltPitchForStrengthCalculation(supportElementId);
    }

    /// <summary>
    /// The section modulus is derived from the hanger's steel size definition, using the
    /// horizontal-member formula.
    /// </summary>
    public SupportPartSectionModulusValueObject CalculateHangerSectionModulusForStrengthCalculation(
        ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        SteelSizeDefinitionValueObject steelSizeDefinition = _repository
            .GetHangerSteelSizeDefinitionForStrengthCalculation(supportElementId);

        return SupportPartSectionModulusValueObject.CreateForHorizontalMember(steelSizeDefinition);
    }

    /// <summary>
    /// Combines the busduct's own unit weight over the horizontal span with the hanger's
    /// self-weight from CalculateHangerWeightForStrengthCalculation. A null additionalSystemsLoad
    /// is passed through unchanged to the load object.
    /// </summary>
    public StaticLoadValueObject CalculateStaticLoadForStrengthCalculation(
        ElementIdValueObject supportElementId,
        SeismicBusductEntity busduct,
        HorizontalSupportSpanForStrengthCalculationValueObject horizontalSupportSpan,
        AdditionalSystemsLoadValueObject? additionalSystemsLoad = null)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(busduct);
        ArgumentNullException.ThrowIfNull(horizontalSupportSpan);

        WeightValueObject hangerWeight = CalculateHangerWeightForStrengthCalculation(supportElementId);

        return new StaticLoadValueObject(
            busduct.UnitWeight,
            horizontalSupportSpan,
            hangerWeight,
            additionalSystemsLoad);
    }

    /// <summary>
    /// The static load here is built without any additional systems load, so this seismic load
    /// never includes one.
    /// </summary>
    public HorizontalMemberSeismicLoadValueObject CalculateSeismicLoadForStrengthCalculation(
        ElementIdValueObject supportElementId,
        SeismicBusductEntity busduct,
        HorizontalSupportSpanForStrengthCalculationValueObject horizontalSupportSpan,
        VerticalSeismicCoefficientValueObject verticalSeismicCoefficient)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(busduct);
        ArgumentNullException.ThrowIfNull(horizontalSupportSpan);
        ArgumentNullException.ThrowIfNull(verticalSeismicCoefficient);

        StaticLoadValueObject staticLoad = CalculateStaticLoadForStrengthCalculation(
            supportElementId,
            busduct,
            horizontalSupportSpan);

        return new HorizontalMemberSeismicLoadValueObject(verticalSeismicCoefficient, staticLoad);
    }

    /// <summary>
    /// Rebuilds the static and seismic loads inline rather than calling
    /// CalculateSeismicLoadForStrengthCalculation. The moment is then formed from both loads and
    /// the bolt pitch, again without additional systems load.
    /// </summary>
    public HorizontalMemberBendingMomentValueObject CalculateBendingMomentForStrengthCalculation(
        ElementIdValueObject supportElementId,
        SeismicBusductEntity busduct,
        HorizontalSupportSpanForStrengthCalculationValueObject horizontalSupportSpan,
        VerticalSeismicCoefficientValueObject verticalSeismicCoefficient)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(busduct);
        ArgumentNullException.ThrowIfNull(horizontalSupportSpan);
        ArgumentNullException.ThrowIfNull(verticalSeismicCoefficient);

        StaticLoadValueObject staticLoad = CalculateStaticLoadForStrengthCalculation(
            supportElementId,
            busduct,
            horizontalSupportSpan);

        HorizontalMemberSeismicLoadValueObject seismicLoad =
            new HorizontalMemberSeismicLoadValueObject(verticalSeismicCoefficient, staticLoad);

        LengthValueObject boltPitch = CalculateHangerBoltPitchForStrengthCalculation(
            supportElementId);

        return new HorizontalMemberBendingMomentValueObject(
            staticLoad,
            seismicLoad,
            boltPitch);
    }

    /// <summary>
    /// Reads hanger length, unit weight, bolt pitch and steel size from the repository, because the
    /// moment and the section modulus are both recomputed here.
    /// </summary>
    public HorizontalMemberBendingStressValueObject CalculateBendingStressForStrengthCalculation(
        ElementIdValueObject supportElementId,
        SeismicBusductEntity busduct,
        HorizontalSupportSpanForStrengthCalculationValueObject horizontalSupportSpan,
        VerticalSeismicCoefficientValueObject verticalSeismicCoefficient)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(busduct);
        ArgumentNullException.ThrowIfNull(horizontalSupportSpan);
        ArgumentNullException.ThrowIfNull(verticalSeismicCoefficient);

        HorizontalMemberBendingMomentValueObject bendingMoment = CalculateBendingMomentForStrengthCalculation(
            supportElementId,
            busduct,
            horizontalSupportSpan,
            verticalSeismicCoefficient);

        SupportPartSectionModulusValueObject sectionModulus =
            CalculateHangerSectionModulusForStrengthCalculation(
                supportElementId);

        return new HorizontalMemberBendingStressValueObject(
            bendingMoment,
            sectionModulus);
    }

    /// <summary>
    /// Computes each intermediate once and reuses staticLoad and seismicLoad for both the bending
    /// branch and the bolt branch. Unlike the separate Calculate methods, it passes
    /// additionalSystemsLoad into the static load, so both decisions include it.
    /// </summary>
    public (SupportStrengthDecisionValueObject BendingStressDecision,
        SupportStrengthDecisionValueObject HangingBoltTensileStressDecision)
        EvaluateMemberStrengthDecisionsForColoring(
            ElementIdValueObject supportElementId,
            SeismicBusductEntity busduct,
            HorizontalSupportSpanForStrengthCalculationValueObject horizontalSupportSpan,
            VerticalSeismicCoefficientValueObject verticalSeismicCoefficient,
            AdditionalSystemsLoadValueObject? additionalSystemsLoad = null)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(busduct);
        ArgumentNullException.ThrowIfNull(horizontalSupportSpan);
        ArgumentNullException.ThrowIfNull(verticalSeismicCoefficient);

        StaticLoadValueObject staticLoad = CalculateStaticLoadForStrengthCalculation(
            supportElementId,
            busduct,
            horizontalSupportSpan,
            additionalSystemsLoad);

        HorizontalMemberSeismicLoadValueObject seismicLoad =
            new HorizontalMemberSeismicLoadValueObject(verticalSeismicCoefficient, staticLoad);

        LengthValueObject boltPitch = CalculateHangerBoltPitchForStrengthCalculation(
            supportElementId);

        var bendingMoment = new HorizontalMemberBendingMomentValueObject(
            staticLoad,
            seismicLoad,
            boltPitch);

        SupportPartSectionModulusValueObject sectionModulus =
            CalculateHangerSectionModulusForStrengthCalculation(
                supportElementId);

        var bendingStress = new HorizontalMemberBendingStressValueObject(
            bendingMoment,
            sectionModulus);

        // The judge methods turn an ArgumentOutOfRangeException into an invalid decision, so a
        // support with out-of-range data still yields a pair instead of throwing.
        SupportStrengthDecisionValueObject bendingStressDecision =
            JudgeBendingStressForStrengthCalculation(
                supportElementId,
                bendingStress,
                busduct,
                verticalSeismicCoefficient);

        // The bolt stress takes the same static and seismic loads that fed the bending stress, and
        // the bolt entity is resolved by element id.
        HangingBoltTensileStressValueObject hangingBoltTensileStress =
            CalculateHangingBoltTensileStressForStrengthCalculation(
                supportElementId,
                staticLoad,
                seismicLoad);

        SupportStrengthDecisionValueObject hangingBoltTensileStressDecision =
            JudgeHangingBoltTensileStressForStrengthCalculation(
                supportElementId,
                hangingBoltTensileStress,
                verticalSeismicCoefficient);

        return (bendingStressDecision, hangingBoltTensileStressDecision);
    }

    /// <summary>
    /// Takes its element id and horizontal span from the target's support span result, then
    /// delegates to the element-id overload. The tuple names differ, but by position
    /// HorizontalMemberDecision is the bending-stress decision and VerticalMemberDecision is the
    /// hanging-bolt decision. The horizontal coefficient is only checked here and is not used in
    /// the calculation.
    /// </summary>
    public (SupportStrengthDecisionValueObject HorizontalMemberDecision,
        SupportStrengthDecisionValueObject VerticalMemberDecision)
        EvaluateMemberStrengthDecisionsForColoring(
            SupportStrengthCalculationTargetValueObject calculationTarget,
            SeismicBusductEntity busduct,
            HorizontalSeismicCoefficientValueObject horizontalSeismicCoefficient,
            VerticalSeismicCoefficientValueObject verticalSeismicCoefficient,
            AdditionalSystemsLoadValueObject? additionalSystemsLoad = null)
    {
        ArgumentNullException.ThrowIfNull(calculationTarget);
        ArgumentNullException.ThrowIfNull(busduct);

        // Neither coefficient is null-checked in this method. The target decides which ones are
        // required, and the delegated overload throws if the vertical one is null.
        calculationTarget.EnsureRequiredSeismicCoefficients(
            horizontalSeismicCoefficient,
            verticalSeismicCoefficient);

        SupportSpanCalculationResultValueObject supportSpanResult =
            calculationTarget.SupportSpanResult;

        return EvaluateMemberStrengthDecisionsForColoring(
            supportSpanResult.SupportElementId,
            busduct,
            supportSpanResult.HorizontalSupportSpanForStrengthCalculation,
            verticalSeismicCoefficient,
            additionalSystemsLoad);
    }

    /// <summary>
    /// The steel material is resolved without any per-support input, and the allowable stress term
    /// comes from the vertical seismic coefficient. Both go to the repository with the element id
    /// to get the allowable bending stress. The decision compares the acting stress with that
    /// allowable value, capped at maxWarningGradientStage warning stages.
    /// </summary>
    public SupportStrengthDecisionValueObject JudgeBendingStressForStrengthCalculation(
        ElementIdValueObject supportElementId,
        HorizontalMemberBendingStressValueObject bendingStress,
        SeismicBusductEntity busduct,
        VerticalSeismicCoefficientValueObject verticalSeismicCoefficient,
        int maxWarningGradientStage = SupportStrengthDecisionValueObject.DefaultWarningMaxGradientStage)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(bendingStress);
        ArgumentNullException.ThrowIfNull(busduct);
        ArgumentNullException.ThrowIfNull(verticalSeismicCoefficient);

        try
        {
            SteelMaterialValueObject steelMaterial =
                SteelMaterialValueObject.ResolveForSupportStrengthCalculation();

            AllowableStressTermEnum allowableStressTerm =
                verticalSeismicCoefficient.ToAllowableStressTerm();

            SteelAllowableStressValueObject allowableStress =
                _repository.GetAllowableBendingStressForStrengthCalculation(
                    supportElementId,
                    steelMaterial,
                    allowableStressTerm);

            return SupportStrengthDecisionValueObject.BuildFromActionAndAllowable(
                bendingStress.Value,
                allowableStress.AllowableBendingStress,
                maxWarningGradientStage);
        }
        catch (ArgumentOutOfRangeException)
        {
            // An ArgumentOutOfRangeException from material resolution, term mapping, the lookup or
            // decision building becomes an invalid decision carrying the same stage cap. Other
            // exception types still propagate.
            return SupportStrengthDecisionValueObject.BuildInvalidDecision(
                maxWarningGradientStage);
        }
    }

    /// <summary>
    /// Unlike the bending judgement, no steel material is involved. The allowable tensile stress is
    /// looked up only by element id and the stress term taken from the vertical coefficient.
    /// </summary>
    public SupportStrengthDecisionValueObject JudgeHangingBoltTensileStressForStrengthCalculation(
        ElementIdValueObject supportElementId,
        HangingBoltTensileStressValueObject tensileStress,
        VerticalSeismicCoefficientValueObject verticalSeismicCoefficient,
        int maxWarningGradientStage = SupportStrengthDecisionValueObject.DefaultWarningMaxGradientStage)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(tensileStress);
        ArgumentNullException.ThrowIfNull(verticalSeismicCoefficient);

        try
        {
            AllowableStressTermEnum allowableStressTerm =
                verticalSeismicCoefficient.ToAllowableStressTerm();

            BoltAllowableStressValueObject allowableStress =
                _repository.GetAllowableHangingBoltStressForStrengthCalculation(
                    supportElementId,
                    allowableStressTerm);

            return SupportStrengthDecisionValueObject.BuildFromActionAndAllowable(
                tensileStress.Value,
                allowableStress.AllowableTensileStress,
                maxWarningGradientStage);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Handles out-of-range failures the same way as the bending judgement, with an invalid
            // decision instead of an exception.
            return SupportStrengthDecisionValueObject.BuildInvalidDecision(
                maxWarningGradientStage);
        }
    }

    public HangingBoltEntity ResolveHangingBoltForStrengthCalculation(
        ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        return _repository.GetHangingBoltForStrengthCalculation(supportElementId);
    }

    /// <summary>
    /// Makes no repository call, so a caller that has already resolved the hanging bolt can compute
    /// the stress directly.
    /// </summary>
    public HangingBoltTensileStressValueObject CalculateHangingBoltTensileStressForStrengthCalculation(
        StaticLoadValueObject staticLoad,
        HorizontalMemberSeismicLoadValueObject seismicLoad,
        HangingBoltEntity hangingBolt)
    {
        ArgumentNullException.ThrowIfNull(staticLoad);
        ArgumentNullException.ThrowIfNull(seismicLoad);
        ArgumentNullException.ThrowIfNull(hangingBolt);

        return new HangingBoltTensileStressValueObject(
            staticLoad,
            seismicLoad,
            hangingBolt);
    }

    public HangingBoltTensileStressValueObject CalculateHangingBoltTensileStressForStrengthCalculation(
        ElementIdValueObject supportElementId,
        StaticLoadValueObject staticLoad,
        HorizontalMemberSeismicLoadValueObject seismicLoad)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(staticLoad);
        ArgumentNullException.ThrowIfNull(seismicLoad);

        // The bolt is looked up by the same element id as the loads, which keeps the bolt and the
        // loads on the same support.
        HangingBoltEntity hangingBolt = ResolveHangingBoltForStrengthCalculation(supportElementId);

        return CalculateHangingBoltTensileStressForStrengthCalculation(
            staticLoad,
            seismicLoad,
            hangingBolt);
    }
}
