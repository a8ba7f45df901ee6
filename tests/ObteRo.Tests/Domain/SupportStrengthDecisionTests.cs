using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.Support;
using Xunit;

namespace ObteRo.Tests.Domain;

public class SupportStrengthDecisionTests
{
    // Overrun below 0 is Ok, from 0 up to 20% a graded Warning (stage = overrun / 20% * 20, top 19),
    // 20% or more Ng; an unusable value is Ng without an overrun.
    [Theory]
    [InlineData(90.0, StrengthJudgementStatusEnum.Ok, 0, 140, 210, 255)]
    [InlineData(110.0, StrengthJudgementStatusEnum.Warning, 10, 255, 100, 100)]
    [InlineData(119.6, StrengthJudgementStatusEnum.Warning, 19, 255, 4, 4)]
    [InlineData(130.0, StrengthJudgementStatusEnum.Ng, 19, 255, 0, 0)]
    [InlineData(-1.0, StrengthJudgementStatusEnum.Ng, 19, 255, 0, 0)]
    public void ActionAgainstAllowableGradesTheDecision(
        double action, StrengthJudgementStatusEnum status, int stage, byte r, byte g, byte b)
    {
        var decision = SupportStrengthDecisionValueObject.BuildFromActionAndAllowable(action, 100.0);

        Assert.Equal(status, decision.Status);
        Assert.Equal(stage, decision.GradientStage);
        Assert.Equal(new RgbColorValueObject(r, g, b), decision.Color);
    }

    [Fact]
    public void MaxKeepsTheMoreSevereDecision()
    {
        var warning5 = SupportStrengthDecisionValueObject.BuildFromActionAndAllowable(105, 100);
        var warning15 = SupportStrengthDecisionValueObject.BuildFromActionAndAllowable(115, 100);
        var invalid = SupportStrengthDecisionValueObject.BuildInvalidDecision();

        Assert.Same(warning15, warning5.Max(warning15));
        Assert.Same(invalid, warning15.Max(invalid));
    }

    // Below Kv 0.5 the member seismic load is switched off and the long-term allowable stress
    // applies; from 0.5 the load Kv * Ws counts in full and the short-term stress applies.
    [Theory]
    [InlineData(0.49, 0.0, AllowableStressTermEnum.LongTerm)]
    [InlineData(0.5, 2.0, AllowableStressTermEnum.ShortTerm)]
    public void VerticalCoefficientSwitchesSeismicLoadAndStressTerm(double kv, double expectedLoad, AllowableStressTermEnum expectedTerm)
    {
        // Ws = 1 kgf/m * 3 m span + 1 kgf/m * 1 m member = 4
        var staticLoad = new StaticLoadValueObject(
            new UnitWeightValueObject(1),
            HorizontalSupportSpanForStrengthCalculationValueObject.CreateFromNeighbors(0, null, null, 3),
            new WeightValueObject(new UnitWeightValueObject(1), new LengthValueObject(1)));
        var coefficient = new VerticalSeismicCoefficientValueObject(kv);

        Assert.Equal(4.0, staticLoad.Value);
        Assert.Equal(expectedLoad, new HorizontalMemberSeismicLoadValueObject(coefficient, staticLoad).Value, 9);
        Assert.Equal(expectedTerm, coefficient.ToAllowableStressTerm());
    }
}
