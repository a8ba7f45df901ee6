/*
 * Tests how the composite strength service grades a support's two members. It hands each support
 * to the hanger or seismic-ceiling service by shape. Fake repositories return fixed lengths,
 * weights, section values and allowable stresses, so each expected stress can be traced by hand.
 * Other tests cover the public horizontal seismic load step, rejection of an unusable member
 * input, refusal of unsupported cases, and colouring members from precomputed decisions. The
 * busduct, colour recorder and unit of work fixtures come from SupportSpanTests.
 */
using ObteRo.Application.Support;
using ObteRo.Application.UnitOfWork;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.Support;
using ObteRo.Domain.SupportPart;
using Xunit;

namespace ObteRo.Tests.Application;

public class SupportStrengthTests
{
    // Busduct 20 kgf/m; horizontal strength span 2.5 m, seismic strength span 3 m.
    // Hanger (Kv 0.6, short term): Ws = 20*2.5 + 4*0.5 = 52, Po = 0.6*52 = 31.2,
    //   M = 83.2 * 120 / 4 = 2496, stress 2496 / 24.96 = 100 against 125 -> Ok;
    //   bolt (83.2) / (2 * 2.6) = 16 against 15 -> Warning, overrun 6.7% -> stage 7.
    // Seismic ceiling (Kv 0.4, long term for the horizontal member): Po = 0,
    //   M = 52 * 50 / 4 = 650, stress 650 / 5 = 130 against 125 -> Warning stage 4;
    //   vertical member (always short term): 0.5 * (20*3 + 5*2*1 + 4*0.5) = 36,
    //   M = 36 / 2 * 100 = 1800, weaker axis 1800 / 12 = 150 against 140 -> Warning stage 7.
    [Theory]
    [InlineData("SH01", 0.6, StrengthJudgementStatusEnum.Ok, 0, StrengthJudgementStatusEnum.Warning, 7)]
    [InlineData("SS02", 0.4, StrengthJudgementStatusEnum.Warning, 4, StrengthJudgementStatusEnum.Warning, 7)]
    public void SupportMembersAreGradedAgainstAllowableStress(
        string shape, double kv, StrengthJudgementStatusEnum first, int firstStage, StrengthJudgementStatusEnum second, int secondStage)
    {
        // The ceiling fake gives a 0.5 m horizontal steel. Result(1, shape) supplies the 2.5 m
        // horizontal and 3 m seismic strength spans the header trace uses.
        var (horizontal, vertical) = Service(new CeilingRepository(0.5)).EvaluateMemberStrengthDecisionsForColoring(
            Result(1, shape), SupportSpanTests.Busduct(unitWeight: 20),
            new HorizontalSeismicCoefficientValueObject(0.5), new VerticalSeismicCoefficientValueObject(kv));

        // The first decision is the horizontal member: the hanger's steel stress, or the ceiling's
        // long-term horizontal member.
        Assert.Equal((first, firstStage), (horizontal.Status, horizontal.GradientStage));
        // For a hanger, the second decision carries the hanging bolt check, which gives the
        // Warning at stage 7.
        Assert.Equal((second, secondStage), (vertical.Status, vertical.GradientStage));
    }

    // The public horizontal seismic load step counts the additional systems load (10 kgf/m over
    // the 2.5 m span), as the colouring path does: Po = 0.6 * (52 + 25) = 46.2.
    [Fact]
    public void HorizontalSeismicLoadCountsAdditionalSystems()
    {
        // The arguments (4, 2, 7, 10) give half of 4−2 plus half of 7−4, which is 1 + 1.5 = 2.5 m.
        var span = HorizontalSupportSpanForStrengthCalculationValueObject.CreateFromNeighbors(4, 2, 7, 10);
        // 10 kgf/m over the 2.5 m span adds 25 to the load.
        var additional = new AdditionalSystemsLoadValueObject(new UnitWeightValueObject(10), span, SeismicSupportSpanForStrengthCalculationValueObject.CreateFromNeighbors(1, null, 5, 10));

        // The ceiling fake adds the 4 kgf/m horizontal steel over 0.5 m to the 20 * 2.5 busduct
        // weight, giving 52 before the additional systems load.
        var load = new SeismicCeilingSupportStrengthCalculationApplicationService(new CeilingRepository(0.5)).CalculateHorizontalMemberSeismicLoadForStrengthCalculation(
            new ElementIdValueObject(1), SupportSpanTests.Busduct(unitWeight: 20), span, new VerticalSeismicCoefficientValueObject(0.6), additional);

        // 0.6 * 77 is not exact in binary floating point, hence the nine-place comparison.
        Assert.Equal(46.2, load.Value, 9);
    }

    // A member input the load chain rejects (zero-length horizontal steel) grades both ceiling
    // members as invalid instead of failing the support.
    [Fact]
    public void UnusableCeilingMemberInputGradesAsInvalid()
    {
        // A horizontal steel length of 0 is the input the load chain rejects here.
        var (horizontal, vertical) = Service(new CeilingRepository(0)).EvaluateMemberStrengthDecisionsForColoring(
            Result(1, "SS02"), SupportSpanTests.Busduct(unitWeight: 20),
            new HorizontalSeismicCoefficientValueObject(0.5), new VerticalSeismicCoefficientValueObject(0.4));

        // Both members must come back as Ng with no overrun percentage, rather than an exception
        // being thrown.
        Assert.All(new[] { horizontal, vertical }, d => Assert.Equal((StrengthJudgementStatusEnum.Ng, (double?)null), (d.Status, d.OverrunPercent)));
    }

    // A support type without a strength service, or a ceiling support without Kh, is refused.
    [Theory]
    [InlineData("SS01", false)]
    [InlineData("SS02", true)]
    public void UnsupportedTypeOrMissingCoefficientIsRefused(string shape, bool withoutKh)
    {
        // SS01 has no registered strength service, since Service registers only hanger and
        // ceiling. SS02 with a null Kh (null! only silences the nullable warning) must also throw.
        Assert.Throws<InvalidOperationException>(() => Service(new CeilingRepository(0.5)).EvaluateMemberStrengthDecisionsForColoring(
            Result(1, shape), SupportSpanTests.Busduct(unitWeight: 20),
            withoutKh ? null! : new HorizontalSeismicCoefficientValueObject(0.5), new VerticalSeismicCoefficientValueObject(0.6)));
    }

    // Each member takes the colour of its role's decision, the worse one when it has both roles;
    // a support without a decision is reported and left uncoloured.
    [Fact]
    public void MemberColoursFollowTheirRolesDecision()
    {
        var colors = new SupportSpanTests.ColorRepository();
        var service = new SeismicSupportStrengthColoringApplicationService(
            new SupportStrengthColoringDomainService(), new MemberRepository(), colors, new SupportSpanTests.UnitOfWork());
        // Only support 1 has decisions, so support 2 is left for the unevaluated list.
        var decisions = new Dictionary<ElementIdValueObject, (SupportStrengthDecisionValueObject, SupportStrengthDecisionValueObject)>
        {
            // 130 against 100 is over the allowable and colours red. 90 against 100 is within it
            // and gets the passing colour.
            [new ElementIdValueObject(1)] = (SupportStrengthDecisionValueObject.BuildFromActionAndAllowable(130, 100),
                SupportStrengthDecisionValueObject.BuildFromActionAndAllowable(90, 100)),
        };

        // Support 2 is reported back as unevaluated. The member fake returns ids 10–12 for it too,
        // yet only support 1's colours appear.
        var unevaluated = service.ApplySupportMemberColorsByStrength([Result(1, "SH01"), Result(2, "SH01")], decisions);

        Assert.Equal(new[] { 2L }, unevaluated.Select(id => id.Value));
        // Member 10 is horizontal only (red) and member 11 is vertical only (passing). Member 12
        // has both roles and takes the worse, red.
        Assert.Equal(
            new[] { (10L, new RgbColorValueObject(255, 0, 0)), (11L, new RgbColorValueObject(140, 210, 255)), (12L, new RgbColorValueObject(255, 0, 0)) },
            colors.Applied!.Select(c => (c.Key.Value, c.Value)).OrderBy(c => c.Item1));
    }

    /// <summary>
    /// The composite holds exactly these two services. The ceiling repository is passed in so tests
    /// can vary the horizontal steel length.
    /// </summary>
    private static SupportStrengthCalculationApplicationService Service(CeilingRepository ceiling) => new(
    [
        new HangerSupportStrengthCalculationApplicationService(new HangerRepository()),
        new SeismicCeilingSupportStrengthCalculationApplicationService(ceiling),
    ]);

    /// <summary>
    /// The allowable-comparison span uses the same neighbours as the horizontal strength span, so
    /// both total 2.5 m.
    /// </summary>
    private static SupportSpanCalculationResultValueObject Result(long supportId, string shape) => new(
        new ElementIdValueObject(supportId),
        SupportShapeValueObject.TryCreate(shape)!,
        SupportSpanForAllowableComparisonValueObject.CreateFromNeighbors(4, 2, 7, 10),
        HorizontalSupportSpanForStrengthCalculationValueObject.CreateFromNeighbors(4, 2, 7, 10),
        SeismicSupportSpanForStrengthCalculationValueObject.CreateFromNeighbors(1, null, 5, 10),
        new ElementIdValueObject(100), 10, false, 0.4);

    /// <summary>
    /// The last two values are the divisors in the header's stress trace: 24.96 for the hanger and
    /// 5 for the ceiling horizontal member. For the vertical member, 30 and 12 are used with 12 as
    /// the weaker axis.
    /// </summary>
    private static SteelSizeDefinitionValueObject Steel(double x, double? y) => new("member", "type", new SteelSizeValueObject("L-50"), "type name", x, y);

    private sealed class HangerRepository : IHangerSupportStrengthParameterRepository
    {
        /// <summary>
        /// The 1.2 m pitch appears as 120 in the hanger moment 83.2 * 120 / 4.
        /// </summary>
        public LengthValueObject GetHangerBoltPitchForStrengthCalculation(ElementIdValueObject supportElementId) => new(1.2);
        /// <summary>
        /// Length 0.5 and unit weight 4 give the 4 * 0.5 = 2 hanger steel weight in Ws = 52.
        /// </summary>
        public LengthValueObject GetHangerLengthForStrengthCalculation(ElementIdValueObject supportElementId) => new(0.5);
        public UnitWeightValueObject GetHangerUnitWeightForStrengthCalculation(ElementIdValueObject supportElementId) => new(4);
        public SteelSizeDefinitionValueObject GetHangerSteelSizeDefinitionForStrengthCalculation(ElementIdValueObject supportElementId) => Steel(24.96, null);

        public SteelAllowableStressValueObject GetAllowableBendingStressForStrengthCalculation(
            ElementIdValueObject supportElementId, SteelMaterialValueObject material, AllowableStressTermEnum term) =>
            term == AllowableStressTermEnum.ShortTerm ? new(125, 125, 72) : new(50, 50, 30);

        public BoltAllowableStressValueObject GetAllowableHangingBoltStressForStrengthCalculation(
            ElementIdValueObject supportElementId, AllowableStressTermEnum term) =>
            term == AllowableStressTermEnum.ShortTerm ? new(15, 15, 15) : new(10, 10, 10);

        /// <summary>
        /// The 2.6 in the bolt spec is the divisor in the bolt stress 83.2 / (2 * 2.6) = 16.
        /// </summary>
        public HangingBoltEntity GetHangingBoltForStrengthCalculation(ElementIdValueObject supportElementId) =>
            new(new ElementIdValueObject(50), new RgbColorValueObject(0, 0, 0), new BoltSpecValueObject(new BoltSizeValueObject("M12"), 2.6, 1, 1));
    }

    /// <summary>
    /// The horizontal length is a parameter so one test can make it 0.
    /// </summary>
    private sealed class CeilingRepository(double horizontalLength) : ISeismicCeilingSupportStrengthParameterRepository
    {
        public UnitWeightValueObject GetVerticalSteelUnitWeightForStrengthCalculation(ElementIdValueObject supportElementId) => new(5);
        public UnitWeightValueObject GetHorizontalSteelUnitWeightForStrengthCalculation(ElementIdValueObject supportElementId) => new(4);
        /// <summary>
        /// The vertical weight 5 and length 1.0 give the 5 * 2 * 1 term of the vertical member
        /// load.
        /// </summary>
        public LengthValueObject GetVerticalSteelLengthForStrengthCalculation(ElementIdValueObject supportElementId) => new(1.0);
        public LengthValueObject GetHorizontalSteelLengthForStrengthCalculation(ElementIdValueObject supportElementId) => new(horizontalLength);
        public SteelSizeDefinitionValueObject GetVerticalSteelSizeDefinitionForStrengthCalculation(ElementIdValueObject supportElementId) => Steel(30, 12);
        public SteelSizeDefinitionValueObject GetHorizontalSteelSizeDefinitionForStrengthCalculation(ElementIdValueObject supportElementId) => Steel(5, null);

        public AllowableBendingStressValueObject GetAllowableBendingStressForStrengthCalculation(
            ElementIdValueObject supportElementId, SteelMaterialValueObject material, AllowableStressTermEnum term) =>
            new(term == AllowableStressTermEnum.ShortTerm ? 140 : 125, term);
    }

    private sealed class MemberRepository : ISupportMemberRepository
    {
        /// <summary>
        /// Every support gets these same ids, and member 12 appears under both roles.
        /// </summary>
        public IReadOnlyDictionary<MemberRole, IReadOnlyList<ElementIdValueObject>> GetMemberElementIds(ElementIdValueObject supportElementId) =>
            new Dictionary<MemberRole, IReadOnlyList<ElementIdValueObject>>
            {
                [MemberRole.Horizontal] = [new ElementIdValueObject(10), new ElementIdValueObject(12)],
                [MemberRole.Vertical] = [new ElementIdValueObject(11), new ElementIdValueObject(12)],
            };
    }
}
