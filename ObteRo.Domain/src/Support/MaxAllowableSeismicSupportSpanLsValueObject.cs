/*
 * Stores a maximum allowable support span that has already been computed; the constructor does not
 * evaluate the formula above and only checks the value.
 */
namespace ObteRo.Domain.Support;

/// <summary>
/// Ls（内風応答に対する強度検定による最大許容支持間隔）。
/// Ls = sqrt((600 / 730) * D^3 * E / (2.99 * Ws)) (cm)
/// - D: [Hb4]L列（mm）
/// - E: [PartsMaster].[ComponentB]列（N/mm2）
/// </summary>
public sealed record MaxAllowableSeismicSupportSpanLsValueObject
{
    public double Value { get; }

    public MaxAllowableSeismicSupportSpanLsValueObject(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "最大許容支持間隔は有限の値である必要があります。");
        }

        // Zero passes this check, so a span of 0 is accepted.
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "最大許容支持間隔は0以上である必要があります。");
        }

        Value = value;
    }
}
