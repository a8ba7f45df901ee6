/*
 * Computes the static load as the busduct unit weight times the horizontal support span's total,
 * plus the member weight and, when given, the additional systems' horizontal load. Only finite
 * results greater than zero are kept.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

/// <summary>
/// 静荷重 Ws (kN)。
/// Ws = q * 支持材の間隔 + 母管重量 (kN/m) + 付帯設備荷重 (kN/m)
/// - q（W）[Busduct]単位重量_N/m列から引用
/// - 支持材の間隔 (l): 支持材の算定範囲から選らんで引用する。
/// - 母管重量（主管重量）: [Busduct].母管重量_N/m列から引用
/// - 付帯設備荷重: 付帯設備荷重（*1）列から引用。
/// </summary>
public sealed record StaticLoadValueObject
{
    public double Value { get; }

    public StaticLoadValueObject(
        UnitWeightValueObject busductUnitWeight,
        HorizontalSupportSpanForStrengthCalculationValueObject horizontalSupportSpan,
        WeightValueObject horizontalMemberWeight,
        AdditionalSystemsLoadValueObject additionalSystemsLoad = null)
    {
        // additionalSystemsLoad is not checked because null counts as a zero contribution below.
        ArgumentNullException.ThrowIfNull(busductUnitWeight);
        ArgumentNullException.ThrowIfNull(horizontalSupportSpan);
        ArgumentNullException.ThrowIfNull(horizontalMemberWeight);

        // Only the span's Total is used, so its halved side values feed in. Example: a unit weight
        // of 0.5, a total of 3.5, a member weight of 1 and no additional load give 2.75.
        var value = busductUnitWeight.Value * horizontalSupportSpan.Total
            + horizontalMemberWeight.Value
            + (additionalSystemsLoad?.HorizontalLoad ?? 0.0);

        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(nameof(Value), "静荷重は有限の値である必要があります。");
        }

        // Rejecting zero means that the seismic load and the bending moment built from this value
        // start from a positive static load.
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Value), "静荷重は0より大きい必要があります。");
        }

        Value = value;
    }
}
