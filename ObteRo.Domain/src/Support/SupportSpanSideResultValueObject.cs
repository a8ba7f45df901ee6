/*
 * Holds one side of a support's coverage: the measured distance, the share of it counted toward
 * the total, and whether a neighboring support bounded that side.
 */
namespace ObteRo.Domain.Support;

public sealed record class SupportSpanSideResultValueObject
{
    public double RawDistance { get; }

    public double Contribution { get; }

    public bool HasNeighbor { get; }

    public SupportSpanSideResultValueObject(
        double rawDistance,
        double contribution,
        bool hasNeighbor)
    {
        // Both numbers must be finite and non-negative. The constructor does not check how
        // contribution relates to rawDistance; that relation is set by the code building the
        // result.
        if (double.IsNaN(rawDistance) || double.IsInfinity(rawDistance) || rawDistance < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(rawDistance),
                "距離は0以上の有限値である必要があります。");
        }

        if (double.IsNaN(contribution) || double.IsInfinity(contribution) || contribution < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contribution),
                "寄与値は0以上の有限値である必要があります。");
        }

        RawDistance = rawDistance;
        Contribution = contribution;
        HasNeighbor = hasNeighbor;
    }
}
