/*
 * Pairs an actual support span and an allowable span with the color decision derived from them,
 * and exposes the decision's severity, overrun, color and within-allowable flag as shortcuts. The
 * factories build the color decision first and then keep only valid span values, turning the rest
 * into null so the strict constructor does not throw on the spans. CompareTo ranks decisions by
 * severity and, at an equal severity level of 1, by overrun percent. Max uses CompareTo to keep
 * the higher-ranked of two decisions.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;

namespace ObteRo.Domain.SystemComponent;

/// <summary>
/// 系統装置の支持間隔判定値オブジェクト。
/// </summary>
public sealed record SystemComponentSpanDecisionValueObject : IComparable<SystemComponentSpanDecisionValueObject>
{
    /// <summary>
    /// 実支持間隔 [mm]。未計算の場合はnull。
    /// </summary>
    public double? SpanLength { get; }
    
    /// <summary>
    /// 許容支持間隔 [mm]。未設定の場合はnull。
    /// </summary>
    public double? AllowableSpan { get; }
    
    /// <summary>
    /// 色判定結果。
    /// </summary>
    public ColorDecisionValueObject ColorDecision { get; }
    
    /// <summary>
    /// 深刻度レベルの便利プロパティ。
    /// </summary>
    public int SeverityLevel => ColorDecision.SeverityLevel;
    
    /// <summary>
    /// 超過率[%]の便利プロパティ。
    /// </summary>
    public double? OverrunPercent => ColorDecision.OverrunPercent;
    
    /// <summary>
    /// 最終決定色の便利プロパティ。
    /// </summary>
    public RgbColorValueObject Color => ColorDecision.Color;
    
    /// <summary>
    /// 許容支持間隔内かどうかの便利プロパティ。
    /// </summary>
    public bool IsWithinAllowable => ColorDecision.IsWithinAllowable;

    /// <summary>
    /// SystemComponentSpanDecisionValueObjectを作成します。
    /// </summary>
    public SystemComponentSpanDecisionValueObject(double? spanLength, double? allowableSpan, ColorDecisionValueObject colorDecision)
    {
        // Null means not calculated and is accepted. A present span may be zero, whereas a present
        // allowable span must be strictly greater than zero.
        if (spanLength.HasValue && (double.IsNaN(spanLength.Value) || double.IsInfinity(spanLength.Value) || spanLength.Value < 0))
            throw new ArgumentOutOfRangeException(nameof(spanLength), "実支持間隔はnullまたは0以上の有限値で指定してください");

        if (allowableSpan.HasValue && (double.IsNaN(allowableSpan.Value) || double.IsInfinity(allowableSpan.Value) || allowableSpan.Value <= 0))
            throw new ArgumentOutOfRangeException(nameof(allowableSpan), "許容支持間隔はnullまたは0より大きい有限値で指定してください");

        ArgumentNullException.ThrowIfNull(colorDecision);

        SpanLength = spanLength;
        AllowableSpan = allowableSpan;
        ColorDecision = colorDecision;
    }

    /// <summary>
    /// 実支持間隔と許容支持間隔から判定値オブジェクトを作成します。
    /// </summary>
    public static SystemComponentSpanDecisionValueObject BuildFromSpanAndAllowable(double spanLength, double? allowableSpan)
    {
        // The color decision receives the raw values, including invalid ones, before any nulling
        // below takes place.
        var colorDecision = ColorDecisionValueObject.BuildFromSpanAndAllowable(spanLength, allowableSpan);
        
        // For example, a spanLength of -5 and an allowableSpan of 0 are stored as null and null
        // instead of raising ArgumentOutOfRangeException.
        return new SystemComponentSpanDecisionValueObject(
            spanLength: IsValidSpanLength(spanLength) ? spanLength : default(double?),
            allowableSpan: IsValidAllowableSpan(allowableSpan) ? allowableSpan : default(double?),
            colorDecision: colorDecision);
    }

    /// <summary>
    /// 無効な計算の判定値オブジェクトを作成します。
    /// </summary>
    public static SystemComponentSpanDecisionValueObject BuildInvalidDecision()
    {
        return new SystemComponentSpanDecisionValueObject(
            spanLength: default(double?),
            allowableSpan: default(double?),
            colorDecision: ColorDecisionValueObject.BuildInvalidDecision());
    }

    /// <summary>
    /// 比較演算（深刻度重み+超過率で優先度付け）
    /// </summary>
    public int CompareTo(SystemComponentSpanDecisionValueObject? other)
    {
        // A null other ranks below any instance, so a non-null decision always compares as
        // greater.
        if (ReferenceEquals(this, other)) return 0;
        if (other is null) return 1;

        // 第一に深刻度レベルで比較
        var severityComparison = SeverityLevel.CompareTo(other.SeverityLevel);
        if (severityComparison != 0) return severityComparison;

        // 深刻度が同じ場合、危険側（超過）の場合は超過率で比較
        if (SeverityLevel == 1 && 
            OverrunPercent is not null && other.OverrunPercent is not null)
        {
            // For example, overruns of 12.5 and 30 give a negative result, so the 30 percent
            // decision ranks higher.
            return OverrunPercent.Value.CompareTo(other.OverrunPercent.Value);
        }

        // Level 1 with a missing overrun on either side, or any other shared level, counts as
        // equal. This tie does not make the records Equal, because record equality compares every
        // property.
        return 0; // 同じ優先度
    }

    /// <summary>
    /// 他の判定値オブジェクトとの最大値を取得します。
    /// </summary>
    public SystemComponentSpanDecisionValueObject Max(SystemComponentSpanDecisionValueObject other)
    {
        ArgumentNullException.ThrowIfNull(other);
        
        // On a tie this instance is returned, so folding a sequence as accumulator.Max(next) keeps
        // the earliest of equally ranked decisions.
        return CompareTo(other) >= 0 ? this : other;
    }

    /// <summary>
    /// 有効な実支持間隔かどうかを判定
    /// </summary>
    private static bool IsValidSpanLength(double spanLength)
    {
        return !double.IsNaN(spanLength) &&
               !double.IsInfinity(spanLength) &&
               spanLength >= 0.0;
    }

    /// <summary>
    /// 有効な許容支持間隔かどうかを判定
    /// </summary>
    private static bool IsValidAllowableSpan(double? allowableSpan)
    {
        // Mirrors the constructor's allowable-span check; null returns false and is passed on as
        // null either way.
        return allowableSpan.HasValue &&
               !double.IsNaN(allowableSpan.Value) &&
               !double.IsInfinity(allowableSpan.Value) &&
               allowableSpan.Value > 0.0;
    }
}
