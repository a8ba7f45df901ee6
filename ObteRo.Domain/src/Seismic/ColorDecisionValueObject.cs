/*
 * Turns a comparison between a computed value and its limit into a severity level from 0 to 2 and
 * a display color. Each of the three public builders first checks its inputs and falls back to
 * BuildInvalidDecision, then derives an overrun percent and passes it to BuildFromOverrunPercent.
 * That method gets the level from ResolveSeverityLevel and the color from ResolveColor. CompareTo
 * orders decisions by level, and within level 1 also by overrun, and Max uses that order to keep
 * the worse of two decisions.
 */
using System;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Seismic;

/// <summary>
/// ColorDecisionValueObject
/// 理由: 耐震計算結果を右詳細表示(DataGrid)で視覚強調するための色決定責務を追加するため。
/// </summary>
public sealed record ColorDecisionValueObject : IComparable<ColorDecisionValueObject> {
    /// <summary>
    /// An overrun at or above this percent is level 2. Inside level 1 it is also the divisor that
    /// sets how far the color moves toward red.
    /// </summary>
    private const double NgThresholdPercent = 20.0;
    /// <summary>
    /// Turns a ratio into a percent, and is also the 100% base that utilization is measured
    /// against.
    /// </summary>
    private const double UtilizationBasePercent = 100.0;

    /// <summary>
    /// Used only for level 0. Level 1 blends from LightRedColor toward RedColor, and level 2 and
    /// invalid input use RedColor.
    /// </summary>
    private static readonly RgbColorValueObject OkColor = new(140, 210, 255);
    private static readonly RgbColorValueObject LightRedColor = new(255, 200, 200);
    private static readonly RgbColorValueObject RedColor = new(255, 0, 0);
    public int SeverityLevel { get; }
    public double? OverrunPercent { get; }
    public RgbColorValueObject Color { get; }
    public bool IsWithinAllowable { get; }
    public ColorDecisionValueObject(
        int severityLevel,
        double? overrunPercent,
        RgbColorValueObject color,
        bool isWithinAllowable) {

        // The range matches what ResolveSeverityLevel can return, so every decision the builders
        // create passes this check.
        if (severityLevel is < 0 or > 2) {
            throw new ArgumentOutOfRangeException(nameof(severityLevel), "重大度レベルは0から2の範囲で指定してください");
        }

        // A null overrun marks an invalid-input decision. A non-finite value would break the
        // ordering in CompareTo.
        if (overrunPercent is not null && (double.IsNaN(overrunPercent.Value) || double.IsInfinity(overrunPercent.Value))) {
            throw new ArgumentOutOfRangeException(nameof(overrunPercent), "超過率は有限値で指定してください");
        }

        ArgumentNullException.ThrowIfNull(color);

        SeverityLevel = severityLevel;
        OverrunPercent = overrunPercent;
        Color = color;
        IsWithinAllowable = isWithinAllowable;
    }


    /// <summary>
    /// 値比較型の作用値と許容値から色判定値オブジェクトを組み立てます。
    /// </summary>
    public static ColorDecisionValueObject BuildFromActionAndAllowable(double actionValue, double allowableValue) {
        // An allowable value of zero would divide by zero below, and a negative action value is
        // treated as missing, so both give the red invalid result.
        if (IsInvalidActionValue(actionValue) || IsInvalidAllowableValue(allowableValue)) {
            return BuildInvalidDecision();
        }

        // Example: action 110 and allowable 100 give (10 / 100) * 100 = 10%, which is level 1.
        double overrunPercent = ((actionValue - allowableValue) / allowableValue) * UtilizationBasePercent;
        // This is worked out separately from the level. When action equals allowable, the overrun
        // is 0, which gives level 1 and a light red color, yet IsWithinAllowable stays true.
        bool isWithinAllowable = actionValue <= allowableValue;

        return BuildFromOverrunPercent(overrunPercent, isWithinAllowable);
    }

    /// <summary>
    /// 杭反力度比（%）から色判定値オブジェクトを組み立てます。
    /// </summary>
    public static ColorDecisionValueObject BuildFromUtilizationPercent(double utilizationPercent) {
        if (double.IsNaN(utilizationPercent) || double.IsInfinity(utilizationPercent) || utilizationPercent < 0.0) {
            return BuildInvalidDecision();
        }

        // Example: a utilization of 125 gives an overrun of 25, which is level 2. A utilization of
        // 80 gives -20, which is level 0.
        double overrunPercent = utilizationPercent - UtilizationBasePercent;
        bool isWithinAllowable = utilizationPercent <= UtilizationBasePercent;

        return BuildFromOverrunPercent(overrunPercent, isWithinAllowable);
    }

    /// <summary>
    /// 支間長と継承済みベース許容支間から色判定値オブジェクトを組み立てます。
    /// </summary>
    /// <param name="spanLength">対象上下免震ペア区間の支間長[mm]。</param>
    /// <param name="allowableSpan">同一小組内で継承済みのベース許容支間[mm]。</param>
    /// <returns>判定成否と超過率を保持する色判定値オブジェクト。</returns>
    public static ColorDecisionValueObject BuildFromSpanAndAllowable(double spanLength, double? allowableSpan) {
        // An allowable span that is missing or not positive means no base span is known, so the
        // result is the red invalid decision rather than an exception.
        if (double.IsNaN(spanLength) || double.IsInfinity(spanLength)
            || !allowableSpan.HasValue
            || allowableSpan.Value <= 0.0
            || double.IsNaN(allowableSpan.Value)
            || double.IsInfinity(allowableSpan.Value)) {
            return BuildInvalidDecision();
        }

        // Example: span 1200 and allowable 1000 give exactly 20%. That is not below the threshold,
        // so it is level 2.
        double overrunPercent = ((spanLength - allowableSpan.Value) / allowableSpan.Value) * UtilizationBasePercent;
        bool isWithinAllowable = spanLength <= allowableSpan.Value;

        return BuildFromOverrunPercent(overrunPercent, isWithinAllowable);
    }

    /// <summary>
    /// 値欠損や係数欠損を要因とする色判定値オブジェクトを生成します。
    /// </summary>
    public static ColorDecisionValueObject BuildInvalidDecision() {
        // Invalid input gets the top level and a null overrun, so it ranks equal to any other
        // level-2 decision.
        return new ColorDecisionValueObject(
            severityLevel: 2,
            overrunPercent: null,
            color: RedColor,
            isWithinAllowable: false);
    }

    /// <summary>
    /// Orders by level first. Overrun only breaks ties inside level 1, so two decisions at level 0,
    /// or two at level 2, compare as equal.
    /// </summary>
    public int CompareTo(ColorDecisionValueObject? other) {
        if (ReferenceEquals(this, other)) {
            return 0;
        }

        if (other is null) {
            return 1;
        }

        int severityComparison = SeverityLevel.CompareTo(other.SeverityLevel);
        if (severityComparison != 0) {
            return severityComparison;
        }

        // If either overrun is null, this falls through to 0. Any two level-2 decisions, invalid
        // ones included, compare as equal.
        if (SeverityLevel == 1 && OverrunPercent is not null && other.OverrunPercent is not null) {
            return OverrunPercent.Value.CompareTo(other.OverrunPercent.Value);
        }

        return 0;
    }

    /// <summary>
    /// 2つの色判定値オブジェクトのうち、より重大度の高い側（NG色寄り）を返します。
    /// </summary>
    public ColorDecisionValueObject Max(ColorDecisionValueObject other) {
        ArgumentNullException.ThrowIfNull(other);

        // On a tie this returns the receiver, so when folding over many values the first of
        // several equal decisions is kept.
        return CompareTo(other) < 0 ? other : this;
    }

    private static ColorDecisionValueObject BuildFromOverrunPercent(double overrunPercent, bool isWithinAllowable) {
        int severityLevel = ResolveSeverityLevel(overrunPercent);
        RgbColorValueObject color = ResolveColor(severityLevel, overrunPercent);

        return new ColorDecisionValueObject(
            severityLevel: severityLevel,
            overrunPercent: overrunPercent,
            color: color,
            isWithinAllowable: isWithinAllowable);
    }

    private static bool IsInvalidActionValue(double value) {
        return double.IsNaN(value) || double.IsInfinity(value) || value < 0.0;
    }

    private static bool IsInvalidAllowableValue(double value) {
        return double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0;
    }

    /// <summary>
    /// The boundaries are: below 0 gives 0; from 0 up to but not including 20 gives 1; 20 or more
    /// gives 2.
    /// </summary>
    private static int ResolveSeverityLevel(double overrunPercent) {
        if (overrunPercent < 0.0) {
            return 0;
        }

        if (overrunPercent < NgThresholdPercent) {
            return 1;
        }

        return 2;
    }

    private static RgbColorValueObject ResolveColor(int severityLevel, double overrunPercent) {
        if (severityLevel == 0) {
            return OkColor;
        }

        if (severityLevel == 2) {
            return RedColor;
        }

        // Example: an overrun of 10 gives a ratio of 10 / 20 = 0.5 for the blend toward RedColor.
        // The clamp keeps the ratio within 0 to 1.
        double ratio = Math.Clamp(overrunPercent / NgThresholdPercent, 0.0, 1.0);
        return LightRedColor.Lerp(RedColor, ratio);
    }
}
