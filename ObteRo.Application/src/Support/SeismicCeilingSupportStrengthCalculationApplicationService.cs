/*
 * Works out, for one ceiling-hung seismic support, whether its horizontal member and its two
 * vertical members are strong enough. Each result is built in a chain of load, then bending
 * moment, then bending stress, then a decision. Every length, unit weight, steel size and
 * allowable stress is read from the injected repository by support element id, and nothing is
 * cached, so each step reads again. The horizontal chain pairs a static load with the vertical
 * seismic coefficient. The vertical chain pairs the support's total weight with the horizontal
 * seismic coefficient. EvaluateMemberStrengthDecisionsForColoring runs both chains for one
 * calculation target and turns ArgumentOutOfRangeException into an invalid decision instead of an
 * exception.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.Support;
using ObteRo.Domain.SupportPart;
using ObteRo.Domain.SystemComponent;

namespace ObteRo.Application.Support;

/// <summary>
/// 耐震天井吊り支持部材の強度検討に関するアプリケーションサービス実装
/// </summary>
public sealed class SeismicCeilingSupportStrengthCalculationApplicationService : ISupportTypeStrengthCalculationApplicationService
{
    /// <summary>
    /// Holds all per-element support data (steel lengths, unit weights, size definitions, allowable
    /// stresses); it is set once in the constructor and is never null afterwards.
    /// </summary>
    private readonly ISeismicCeilingSupportStrengthParameterRepository _repository;

    /// <summary>
    /// 強度検討タイプを取得します。
    /// </summary>
    public SupportStrengthCalculationTypeEnum CalculationType => SupportStrengthCalculationTypeEnum.SeismicCeilingSupport;

    public SeismicCeilingSupportStrengthCalculationApplicationService(ISeismicCeilingSupportStrengthParameterRepository repository)
    {
        // Rejecting null here means no calculation method has to check the repository again.
        ArgumentNullException.ThrowIfNull(repository);
        _repository = repository;
    }

    #region 全体荷重

    /// <summary>
    /// 吊り具全体の荷重を算出します。
    /// </summary>
    /// <param name="supportElementId">支持部材の要素ID</param>
    /// <returns>吊り具全体の荷重</returns>
    public TotalWeightValueObject CalculateSupportTotalWeightForStrengthCalculation(ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        // Unit weight and length are fetched in separate repository calls, both keyed by the same
        // support element id.
        UnitWeightValueObject verticalSteelUnitWeight = _repository.GetVerticalSteelUnitWeightForStrengthCalculation(supportElementId);
        LengthValueObject verticalSteelLength = _repository.GetVerticalSteelLengthForStrengthCalculation(supportElementId);

        // The horizontal values read here are the same ones
        // CalculateHorizontalMemberWeightForStrengthCalculation reads, so the horizontal part of
        // the total matches that method's weight.
        UnitWeightValueObject horizontalSteelUnitWeight = _repository.GetHorizontalSteelUnitWeightForStrengthCalculation(supportElementId);
        LengthValueObject horizontalSteelLength = _repository.GetHorizontalSteelLengthForStrengthCalculation(supportElementId);

        // Two vertical steels hang each support, so one vertical length is doubled before
        // weighing; a 1.5 m hanger gives 3.0 m of vertical steel.
        LengthValueObject supportsLength = new LengthValueObject(verticalSteelLength.Value * 2);
        // WeightValueObject combines the vertical unit weight with the doubled length, not with
        // the single hanger length read above.
        WeightValueObject totalVerticalSteelWeight = new WeightValueObject(verticalSteelUnitWeight, supportsLength);
        WeightValueObject totalHorizontalSteelWeight = new WeightValueObject(horizontalSteelUnitWeight, horizontalSteelLength);

        // The total is the two vertical hangers plus the single horizontal member, and nothing
        // else; busduct and additional-system loads are applied later by the load objects.
        return new TotalWeightValueObject([totalVerticalSteelWeight, totalHorizontalSteelWeight]);
    }

    #endregion

    #region 横方向部材重量
    /// <summary>
    /// Gives the horizontal steel's own weight from its repository length and unit weight; the
    /// static load for the horizontal member builds on this value.
    /// </summary>
    public WeightValueObject CalculateHorizontalMemberWeightForStrengthCalculation(ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        LengthValueObject horizontalSteelLength = _repository.GetHorizontalSteelLengthForStrengthCalculation(supportElementId);

        return new WeightValueObject(_repository.GetHorizontalSteelUnitWeightForStrengthCalculation(supportElementId), horizontalSteelLength);
    }
    #endregion

    #region 横方向部材静的荷重
    /// <summary>
    /// 横方向部材の静的荷重を算出します。（部材の落下した際の保護を目的とする）
    /// </summary>
    /// <param name="supportElementId">支持部材の要素ID</param>
    /// <param name="busduct">対象ブスダクト</param>
    /// <param name="horizontalSupportSpan">吊り具横方向支持間隔</param>
    /// <param name="additionalSystemsLoad">付帯設備荷重（オプション。付帯設備がない場合はnullを入力）</param>
    /// <returns>横方向部材の静的荷重</returns>
    public StaticLoadValueObject CalculateHorizontalMemberStaticLoadForStrengthCalculation(
        ElementIdValueObject supportElementId,
        SeismicBusductEntity busduct,
        HorizontalSupportSpanForStrengthCalculationValueObject horizontalSupportSpan,
        AdditionalSystemsLoadValueObject? additionalSystemsLoad = null)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(busduct);
        ArgumentNullException.ThrowIfNull(horizontalSupportSpan);

        // The member's own weight is recalculated from the repository on every call rather than
        // passed in by the caller.
        WeightValueObject horizontalSteelWeight = CalculateHorizontalMemberWeightForStrengthCalculation(supportElementId);
        // The busduct's unit weight acts over the horizontal support span, and the member's own
        // weight is added; a null additional load is passed on unchanged when there are no
        // additional systems.
        return new StaticLoadValueObject(busduct.UnitWeight,
                                         horizontalSupportSpan,
                                         horizontalSteelWeight,
                                         additionalSystemsLoad);
    }
    #endregion

    #region 横方向部材地震力
    /// <summary>
    /// 横方向部材の地震力を算出します。（部材の落下防止を目的とする）
    /// </summary>
    /// <param name="supportElementId">支持部材の要素ID</param>
    /// <param name="busduct">対象ブスダクト</param>
    /// <param name="horizontalSupportSpan">吊り具横方向支持間隔</param>
    /// <param name="verticalSeismicCoefficient">対象物の架設高さを考慮した鉛直地震力スペクトル設計震度</param>
    /// <param name="additionalSystemsLoad">付帯設備荷重（オプション。付帯設備がない場合はnullを入力）</param>
    public HorizontalMemberSeismicLoadValueObject CalculateHorizontalMemberSeismicLoadForStrengthCalculation(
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

        // This builds a fresh static load from the same inputs, so callers that already hold a
        // static load get a second one with equal inputs here, not their instance.
        StaticLoadValueObject staticLoad = CalculateHorizontalMemberStaticLoadForStrengthCalculation(supportElementId, busduct, horizontalSupportSpan, additionalSystemsLoad);

        // The horizontal member's seismic load takes the vertical coefficient, because this member
        // carries the load in the vertical direction.
        return new HorizontalMemberSeismicLoadValueObject(verticalSeismicCoefficient, staticLoad);
    }
    #endregion

    #region 横方向部材曲げモーメント
    /// <summary>
    /// 横方向部材の曲げモーメントを算出します。
    /// </summary>
    public HorizontalMemberBendingMomentValueObject CalculateHorizontalMemberBendingMomentForStrengthCalculation(
        ElementIdValueObject supportElementId,
        StaticLoadValueObject staticLoad,
        HorizontalMemberSeismicLoadValueObject seismicLoad)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(staticLoad);
        ArgumentNullException.ThrowIfNull(seismicLoad);

        // The moment uses the full horizontal steel length, read again from the repository,
        // together with both the static and the seismic load.
        LengthValueObject horizontalSteelLength = _repository.GetHorizontalSteelLengthForStrengthCalculation(supportElementId);
        return new HorizontalMemberBendingMomentValueObject(staticLoad, seismicLoad, horizontalSteelLength);
    }
    #endregion

    #region 横方向部材曲げ応力度
    /// <summary>
    /// 横方向部材の曲げ応力度を算出します。
    /// </summary>
    /// <param name="supportElementId">対象の支持部材要素ID</param>
    /// <param name="bendingMoment">横方向部材の曲げモーメント</param>
    public HorizontalMemberBendingStressValueObject CalculateHorizontalMemberBendingStressForStrengthCalculation(
        ElementIdValueObject supportElementId,
        HorizontalMemberBendingMomentValueObject bendingMoment)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(bendingMoment);

        // The steel size definition, and not a stored modulus, is read, so the modulus is always
        // derived from the current size.
        SteelSizeDefinitionValueObject horizontalSteelSize = _repository.GetHorizontalSteelSizeDefinitionForStrengthCalculation(supportElementId);
        // The horizontal member uses its own section modulus factory rather than the per-axis one
        // used for the vertical steels.
        SupportPartSectionModulusValueObject sectionModulus = SupportPartSectionModulusValueObject.CreateForHorizontalMember(horizontalSteelSize);

        // The stress object receives the moment and a single modulus; the horizontal member has no
        // second axis to compare.
        return new HorizontalMemberBendingStressValueObject(bendingMoment, sectionModulus);
    }
    #endregion

    #region 縦方向部材地震力
    /// <summary>
    /// 縦方向部材の地震力を算出します。（部材の落下防止を目的とする）
    /// </summary>
    /// <param name="supportElementId">支持部材の要素ID</param>
    /// <param name="busduct">対象ブスダクト</param>
    /// <param name="seismicSupportSpan">吊り具耐震支持間隔</param>
    /// <param name="horizontalSeismicCoefficient">対象物の架設高さを考慮した水平地震力スペクトル設計震度</param>
    /// <param name="additionalSystemsLoad">付帯設備荷重（オプション。付帯設備がない場合はnullを入力）</param>
    public VerticalMemberSeismicLoadValueObject CalculateVerticalMemberSeismicLoadForStrengthCalculation(
        ElementIdValueObject supportElementId,
        SeismicBusductEntity busduct,
        SeismicSupportSpanForStrengthCalculationValueObject seismicSupportSpan,
        HorizontalSeismicCoefficientValueObject horizontalSeismicCoefficient,
        AdditionalSystemsLoadValueObject? additionalSystemsLoad = null)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(busduct);
        ArgumentNullException.ThrowIfNull(seismicSupportSpan);
        ArgumentNullException.ThrowIfNull(horizontalSeismicCoefficient);

        // The total includes both hangers and the horizontal member, so the support's own weight
        // feeds the vertical seismic load along with the busduct and any additional systems.
        TotalWeightValueObject supportTotalWeaight = CalculateSupportTotalWeightForStrengthCalculation(supportElementId);

        // The horizontal coefficient is used here, crossing over from the horizontal chain, which
        // takes the vertical one; the seismic support span replaces the horizontal support span.
        return new VerticalMemberSeismicLoadValueObject(horizontalSeismicCoefficient,
                                                        busduct.UnitWeight,
                                                        seismicSupportSpan,
                                                        supportTotalWeaight,
                                                        additionalSystemsLoad);
    }
    #endregion

    #region 縦方向部材曲げモーメント
    /// <summary>
    /// 縦方向部材の曲げモーメントを算出します。
    /// </summary>
    /// <param name="supportElementId">対象の支持部材要素ID</param>
    /// <param name="seismicLoad">縦方向部材の地震力</param>
    public VerticalMemberBendingMomentValueObject CalculateVerticalMemberBendingMomentForStrengthCalculation(
        ElementIdValueObject supportElementId,
        VerticalMemberSeismicLoadValueObject seismicLoad)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(seismicLoad);

        // Only one hanger length is read; the count of two is passed separately below.
        LengthValueObject verticalSteelLength = _repository.GetVerticalSteelLengthForStrengthCalculation(supportElementId);

        // The factor 2 is passed with the seismic load and one hanger length, matching the two
        // vertical steels counted in the total weight.
        return new VerticalMemberBendingMomentValueObject(seismicLoad, 2, verticalSteelLength);
    }
    #endregion

    #region 縦方向部材曲げ応力度
    /// <summary>
    /// 縦方向部材の曲げ応力度を算出します。縦方向部材の主軸方向・弱軸方向両側の曲げ応力度を算出し、大きい方を採用する。
    /// </summary>
    /// <param name="supportElementId">対象の支持部材要素ID</param>
    /// <param name="bendingMoment">縦方向部材の曲げモーメント</param>
    public VerticalMemberBendingStressValueObject CalculateVerticalMemberBendingStressForStrengthCalculation(
        ElementIdValueObject supportElementId,
        VerticalMemberBendingMomentValueObject bendingMoment)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(bendingMoment);

        // One size definition serves both axes of the vertical steel.
        SteelSizeDefinitionValueObject verticalSteelSize = _repository.GetVerticalSteelSizeDefinitionForStrengthCalculation(supportElementId);

        // Section modulus is taken about both the major and the minor axis; the stress object gets
        // both so it can adopt the larger stress.
        SupportPartSectionModulusValueObject sectionModulusX = SupportPartSectionModulusValueObject.CreateFromSteelSizeDefinition(verticalSteelSize, SupportPartSectionDirectionEnum.X);
        SupportPartSectionModulusValueObject sectionModulusY = SupportPartSectionModulusValueObject.CreateFromSteelSizeDefinition(verticalSteelSize, SupportPartSectionDirectionEnum.Y);

        // Both moduli go to the stress object, which gives one stress per axis and exposes the
        // larger as AdoptedStress.
        return new VerticalMemberBendingStressValueObject(bendingMoment, sectionModulusX, sectionModulusY);
    }
    #endregion

    #region 部材強度判定
    /// <summary>
    /// フォーム表示時に色付けするための強度判定結果を取得します。
    /// </summary>
    /// <param name="calculationTarget">強度検討対象スパン</param>
    /// <param name="busduct">対象ブスダクト</param>
    /// <param name="horizontalSeismicCoefficient">水平地震力スペクトル設計震度</param>
    /// <param name="verticalSeismicCoefficient">鉛直地震力スペクトル設計震度</param>
    /// <param name="additionalSystemsLoad">付帯設備荷重</param>
    /// <returns>横方向部材と縦方向部材の判定結果</returns>
    public (SupportStrengthDecisionValueObject HorizontalMemberDecision, SupportStrengthDecisionValueObject VerticalMemberDecision) EvaluateMemberStrengthDecisionsForColoring(
        SupportStrengthCalculationTargetValueObject calculationTarget,
        SeismicBusductEntity busduct,
        HorizontalSeismicCoefficientValueObject? horizontalSeismicCoefficient,
        VerticalSeismicCoefficientValueObject? verticalSeismicCoefficient,
        AdditionalSystemsLoadValueObject? additionalSystemsLoad = null)
    {
        // The coefficients may be null here, so only the target and the busduct are rejected
        // outright.
        ArgumentNullException.ThrowIfNull(calculationTarget);
        ArgumentNullException.ThrowIfNull(busduct);

        // 対象決定段階で、必要な地震力の有無は保証されている。
        calculationTarget.EnsureRequiredSeismicCoefficients(horizontalSeismicCoefficient, verticalSeismicCoefficient);

        // One span result supplies the element id and both spans, so both chains work on the same
        // support.
        SupportSpanCalculationResultValueObject supportSpanResult = calculationTarget.SupportSpanResult;

        // The null-forgiving operator relies on the check above; the horizontal member takes the
        // vertical coefficient and the horizontal support span.
        SupportStrengthDecisionValueObject horizontalMemberDecision = EvaluateHorizontalMemberStrengthDecisionForColoring(
            supportSpanResult.SupportElementId,
            busduct,
            supportSpanResult.HorizontalSupportSpanForStrengthCalculation,
            verticalSeismicCoefficient!,
            additionalSystemsLoad);

        // The vertical member takes the horizontal coefficient and the seismic support span
        // instead.
        SupportStrengthDecisionValueObject verticalMemberDecision = EvaluateVerticalMemberStrengthDecisionForColoring(
            supportSpanResult.SupportElementId,
            busduct,
            supportSpanResult.SeismicSupportSpanForStrengthCalculation,
            horizontalSeismicCoefficient!,
            additionalSystemsLoad);

        // Callers read the pair by name; the horizontal decision always comes first.
        return (horizontalMemberDecision, verticalMemberDecision);
    }

    /// <summary>
    /// 横方向部材の曲げ応力度評価を行い、警告レベルを算定します。
    /// </summary>
    /// <param name="supportElementId">対象の支持部材要素ID</param>
    /// <param name="bendingStress">横方向部材の曲げ応力度</param>
    /// <param name="verticalSeismicCoefficient">継続時間を考慮した加速度応答スペクトル設計用最大床加速度</param>
    /// <param name="maxWarningGradientStage">最大設定段階（色無し無設定）</param>
    public SupportStrengthDecisionValueObject JudgeHorizontalMemberBendingStressForStrengthCalculation(
        ElementIdValueObject supportElementId,
        HorizontalMemberBendingStressValueObject bendingStress,
        VerticalSeismicCoefficientValueObject verticalSeismicCoefficient,
        int maxWarningGradientStage = SupportStrengthDecisionValueObject.DefaultWarningMaxGradientStage)
    {
        // The coefficient is required here because it selects the allowable stress term below.
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(bendingStress);
        ArgumentNullException.ThrowIfNull(verticalSeismicCoefficient);

        // ArgumentOutOfRangeException from the term conversion, the material, the repository or
        // the decision builder gives an invalid decision; other exceptions are not caught and
        // reach the caller.
        try
        {
            // The vertical coefficient chooses which allowable stress term applies to the
            // horizontal member, so a different coefficient can change the allowable value without
            // changing the acting stress.
            AllowableStressTermEnum allowableStressTerm = verticalSeismicCoefficient.ToAllowableStressTerm();
            // The material is resolved with no element argument, so every support is checked
            // against the same material.
            SteelMaterialValueObject supportStrengthMaterial = SteelMaterialValueObject.ResolveForSupportStrengthCalculation();

            // The allowable stress depends on element, material and term together; a change to any
            // of them can change the grade.
            AllowableBendingStressValueObject allowableBendingStress = _repository.GetAllowableBendingStressForStrengthCalculation(supportElementId, supportStrengthMaterial, allowableStressTerm);
            // The grade is built from acting stress against allowable stress and spread over
            // maxWarningGradientStage steps for colouring; 19 is the default top stage.
            return SupportStrengthDecisionValueObject.BuildFromActionAndAllowable(bendingStress.Value, allowableBendingStress.Value, maxWarningGradientStage);
        }
        catch (ArgumentOutOfRangeException)
        {
            // The invalid decision keeps the caller's stage count, so colouring still has a
            // consistent scale.
            return SupportStrengthDecisionValueObject.BuildInvalidDecision(maxWarningGradientStage);
        }
    }

    /// <summary>
    /// 縦方向部材の曲げ応力度評価を行い、警告レベルを算定します。
    /// </summary>
    /// <param name="supportElementId">対象の支持部材要素ID</param>
    /// <param name="bendingStress">縦方向部材の曲げ応力度</param>
    /// <param name="maxWarningGradientStage">最大設定段階（色無し無設定）</param>
    public SupportStrengthDecisionValueObject JudgeVerticalMemberBendingStressForStrengthCalculation(
        ElementIdValueObject supportElementId,
        VerticalMemberBendingStressValueObject bendingStress,
        int maxWarningGradientStage = SupportStrengthDecisionValueObject.DefaultWarningMaxGradientStage)
    {
        // No coefficient is taken, since the term below is fixed.
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(bendingStress);

        // The try/catch works as in the horizontal judge: an out-of-range failure becomes an
        // invalid decision, not an exception.
        try
        {
            // The vertical member always uses the combined normal-and-seismic term, whatever the
            // seismic coefficient is.
            const AllowableStressTermEnum allowableStressTerm = AllowableStressTermEnum.ShortTerm;
            // The same material lookup as the horizontal judge, so the two members differ only in
            // term and in stress.
            SteelMaterialValueObject supportStrengthMaterial = SteelMaterialValueObject.ResolveForSupportStrengthCalculation();

            // With the term fixed, the allowable value here varies only by element and material.
            AllowableBendingStressValueObject allowableBendingStress = _repository.GetAllowableBendingStressForStrengthCalculation(supportElementId, supportStrengthMaterial, allowableStressTerm);

            // AdoptedStress is the larger of the two axis stresses, so the weaker axis decides the
            // grade.
            return SupportStrengthDecisionValueObject.BuildFromActionAndAllowable(bendingStress.AdoptedStress, allowableBendingStress.Value, maxWarningGradientStage);
        }
        catch (ArgumentOutOfRangeException)
        {
            // As in the horizontal judge, the invalid decision uses the caller's stage count.
            return SupportStrengthDecisionValueObject.BuildInvalidDecision(maxWarningGradientStage);
        }
    }

    /// <summary>
    /// 横方向部材の判定値を算出します。
    /// </summary>
    private SupportStrengthDecisionValueObject EvaluateHorizontalMemberStrengthDecisionForColoring(
        ElementIdValueObject supportElementId,
        SeismicBusductEntity busduct,
        HorizontalSupportSpanForStrengthCalculationValueObject horizontalSupportSpan,
        VerticalSeismicCoefficientValueObject verticalSeismicCoefficient,
        AdditionalSystemsLoadValueObject? additionalSystemsLoad)
    {
        // These checks repeat the caller's, but this method also runs on its own from the public
        // entry point.
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(busduct);
        ArgumentNullException.ThrowIfNull(horizontalSupportSpan);
        ArgumentNullException.ThrowIfNull(verticalSeismicCoefficient);

        // This catch covers the load, moment and stress steps; the judge called at the end has its
        // own catch for the allowable-stress steps.
        try
        {
            // The seismic load is built from a static load that includes additional systems load.
            StaticLoadValueObject staticLoad = CalculateHorizontalMemberStaticLoadForStrengthCalculation(
                supportElementId,
                busduct,
                horizontalSupportSpan,
                additionalSystemsLoad);

            // The seismic load is built from the same static load instance used for the moment, so
            // both parts of the moment rest on the same inputs.
            HorizontalMemberSeismicLoadValueObject seismicLoad = new HorizontalMemberSeismicLoadValueObject(verticalSeismicCoefficient, staticLoad);

            // The same staticLoad and seismicLoad instances are passed on, not recalculated, so
            // the moment's two parts cannot drift apart.
            HorizontalMemberBendingMomentValueObject bendingMoment = CalculateHorizontalMemberBendingMomentForStrengthCalculation(
                supportElementId,
                staticLoad,
                seismicLoad);

            // The horizontal steel size is read here, after the moment, by the same element id.
            HorizontalMemberBendingStressValueObject bendingStress = CalculateHorizontalMemberBendingStressForStrengthCalculation(
                supportElementId,
                bendingMoment);

            // The default stage count is passed explicitly, so colouring decisions always use the
            // default scale whatever the public judge's callers choose.
            return JudgeHorizontalMemberBendingStressForStrengthCalculation(supportElementId, bendingStress, verticalSeismicCoefficient, maxWarningGradientStage: SupportStrengthDecisionValueObject.DefaultWarningMaxGradientStage);
        }
        catch (ArgumentOutOfRangeException)
        {
            // A failure anywhere in the chain gives the same default-scale invalid decision, so
            // the form can still colour this member.
            return SupportStrengthDecisionValueObject.BuildInvalidDecision(maxWarningGradientStage: SupportStrengthDecisionValueObject.DefaultWarningMaxGradientStage);
        }
    }

    /// <summary>
    /// 縦方向部材の判定値を算出します。
    /// </summary>
    private SupportStrengthDecisionValueObject EvaluateVerticalMemberStrengthDecisionForColoring(
        ElementIdValueObject supportElementId,
        SeismicBusductEntity busduct,
        SeismicSupportSpanForStrengthCalculationValueObject seismicSupportSpan,
        HorizontalSeismicCoefficientValueObject horizontalSeismicCoefficient,
        AdditionalSystemsLoadValueObject? additionalSystemsLoad)
    {
        // The horizontal coefficient is the one this chain needs; the vertical coefficient is not
        // used for the vertical member.
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(busduct);
        ArgumentNullException.ThrowIfNull(seismicSupportSpan);
        ArgumentNullException.ThrowIfNull(horizontalSeismicCoefficient);

        // The catch here matches the horizontal chain, turning out-of-range failures in any step
        // into an invalid decision.
        try
        {
            // Going through the public method reads the total support weight from the repository
            // once more for this element.
            VerticalMemberSeismicLoadValueObject seismicLoad = CalculateVerticalMemberSeismicLoadForStrengthCalculation(
                supportElementId,
                busduct,
                seismicSupportSpan,
                horizontalSeismicCoefficient,
                additionalSystemsLoad);

            // The moment object gets the seismic load together with the two-hanger factor and one
            // hanger length.
            VerticalMemberBendingMomentValueObject bendingMoment = CalculateVerticalMemberBendingMomentForStrengthCalculation(
                supportElementId,
                seismicLoad);

            // The stress is taken about both axes, so the weaker axis controls the decision made
            // next.
            VerticalMemberBendingStressValueObject bendingStress = CalculateVerticalMemberBendingStressForStrengthCalculation(
                supportElementId,
                bendingMoment);

            // The vertical judge fixes its own term, so only the element, the stress and the
            // default stage are passed.
            return JudgeVerticalMemberBendingStressForStrengthCalculation(supportElementId, bendingStress, maxWarningGradientStage: SupportStrengthDecisionValueObject.DefaultWarningMaxGradientStage);
        }
        catch (ArgumentOutOfRangeException)
        {
            // The invalid decision keeps the default stage count, like every other colouring
            // result.
            return SupportStrengthDecisionValueObject.BuildInvalidDecision(maxWarningGradientStage: SupportStrengthDecisionValueObject.DefaultWarningMaxGradientStage);
        }
    }
    #endregion
}
