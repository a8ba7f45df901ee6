namespace ObteRo.Domain.Support;

/// <summary>
/// L（最大支持間隔）。
/// L=sqrt((3333 * D^2 * E) / (2 * (Ws)))
/// - D: [Hb6] L列（mm）
/// - E: [Partsマスタ].[ComponentB] M列（N/mm2）
/// </summary>
public sealed record MaxHangingSupportSpanLValueObject
{
    public double Value { get; }

    /// <summary>
    /// The formula above is not computed here. Only a finite, non-negative value is required, and
    /// zero is allowed.
    /// </summary>
    public MaxHangingSupportSpanLValueObject(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "最大支持間隔は有限の値である必要があります。");
        }

        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "最大支持間隔は0以上である必要があります。");
        }

        Value = value;
    }
}
