/*
 * Wraps a busduct maximum hanging span that is accepted only when finite, above 0 and at most
 * MaxValue. The constructor reuses the static Validate result and picks its error message by
 * isTooLarge.
 */
namespace ObteRo.Domain.Seismic;

public sealed record BusductMaxHangingSpanValueObject
{
    public const double MaxValue = 3.0;
    public double Value { get; }

    public BusductMaxHangingSpanValueObject(double value)
    {
        var (isValid, isTooLarge) = Validate(value);

        if (isValid is false)
        {
            if (isTooLarge)
            {
                throw new ArgumentOutOfRangeException(nameof(value), $"バスダクトの最大吊り支持間隔は{MaxValue:0.##}以下である必要があります。");
            }

            throw new ArgumentOutOfRangeException(nameof(value), "バスダクトの最大吊り支持間隔は0より大きい有限の値である必要があります。");
        }

        this.Value = value;
    }

    /// <summary>
    /// バスダクトの最大吊り支持間隔が3.0m以下であることを検証する
    /// </summary>
    public static (bool isValid, bool isTooLarge) Validate(double? value)
    {
        if (value is null)
        {
            return (false, false);
        }

        // NaN, infinities, 0.0 and negatives all share one result, so the constructor reports them
        // with the generic message.
        if (double.IsNaN(value.Value) || double.IsInfinity(value.Value) || value.Value <= 0.0)
        {
            return (false, false);
        }

        // Only finite positive values reach this check: 3.0 passes as valid, while 3.01 yields
        // (false, true) and the too-large message.
        if (value.Value > MaxValue)
        {
            return (false, true);
        }

        return (true, false);
    }
}
