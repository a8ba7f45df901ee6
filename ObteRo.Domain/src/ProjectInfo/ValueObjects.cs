/*
 * Immutable records for the seismic conditions shown in project info: a value paired with its
 * source, saved settings, a resolved display decision, and checked defaults. Saved settings are
 * normalized leniently inside init accessors, so bad or unrecognized input becomes null and
 * nothing is thrown. The defaults record checks its arguments in the constructor and throws on any
 * bad one. The display decision groups the resolved class and its source, five value-and-source
 * pairs, and a flag saying the busduct span exceeds the maximum.
 */
using System;
using ObteRo.Domain.Seismic;

namespace ObteRo.Domain.ProjectInfo;

/// <summary>
/// プロジェクト情報（耐震条件）に表示するための値と由来情報を表します。
/// </summary>
public sealed record ParameterDecisionValueObject
{
    /// <param name="value">
    /// 表示・保存に使用される値（未解決の場合は<c>null</c>）。
    /// </param>
    /// <param name="source">
    /// 値の由来。
    /// </param>
    public ParameterDecisionValueObject(double? value, SeismicParameterValueSourceEnum source)
    {
        Value = value;
        Source = source;
    }

    public double? Value { get; }

    public SeismicParameterValueSourceEnum Source { get; }
}

/// <summary>
/// プロジェクト情報（耐震条件）の保存値（Settings）を正規化して保持します。
/// </summary>
public sealed record SeismicProjectParameterValuesValueObject
{
    /// <summary>
    /// The fields hold only normalized values because every write goes through an init accessor,
    /// including properties assigned in a record with-expression.
    /// </summary>
    private string? _seismicClass;
    private double? _regionalCoefficient;
    private double? _busductMaxHangingSpan;
    private double? _standardSeismicIntensity;
    private double? _horizontalSeismicIntensity;
    private double? _verticalSeismicIntensity;

    /// <summary>
    /// 耐震クラス（未解決時<c>null</c>）。S/A/Bを正規化します。
    /// </summary>
    public string? SeismicClass
    {
        get => _seismicClass;
        init
        {
            // An unrecognized class string makes CreateOrDefault yield null, so it is stored as
            // null (unresolved) rather than throwing.
            var seismicClass = SeismicClassValueObject.CreateOrDefault(value);
            // The stored text comes from ToString of the parsed value, not from the raw input
            // string.
            _seismicClass = seismicClass is null ? null : seismicClass.Value.ToString();
        }
    }

    /// <summary>
    /// 地域係数（0より大きい有限値。未解決時は<c>null</c>）。
    /// </summary>
    public double? RegionalCoefficient
    {
        get => _regionalCoefficient;
        // Null passes through unchanged; otherwise 0.8 is kept, while 0 or -1 becomes null.
        init => _regionalCoefficient = value is null ? null : NormalizeFinitePositive(value.Value);
    }

    /// <summary>
    /// バスダクトの最大吊り支持間隔[m]（0より大きい有限値。未解決時は<c>null</c>）。
    /// </summary>
    public double? BusductMaxHangingSpan
    {
        get => _busductMaxHangingSpan;
        // Only positivity and finiteness are checked here, so a span above the standard maximum is
        // kept, unlike in the defaults constructor.
        init => _busductMaxHangingSpan = value is null ? null : NormalizeFinitePositive(value.Value);
    }

    /// <summary>
    /// Same finite-positive normalization as the other numeric settings.
    /// </summary>
    public double? StandardSeismicIntensity
    {
        get => _standardSeismicIntensity;
        init => _standardSeismicIntensity = value is null ? null : NormalizeFinitePositive(value.Value);
    }

    public double? HorizontalSeismicIntensity
    {
        get => _horizontalSeismicIntensity;
        init => _horizontalSeismicIntensity = value is null ? null : NormalizeFinitePositive(value.Value);
    }

    public double? VerticalSeismicIntensity
    {
        get => _verticalSeismicIntensity;
        init => _verticalSeismicIntensity = value is null ? null : NormalizeFinitePositive(value.Value);
    }

    /// <summary>
    /// Returns null instead of throwing, so NaN, +Infinity, 0 and -0.5 all read back as unresolved.
    /// </summary>
    private static double? NormalizeFinitePositive(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
        {
            return null;
        }

        return value;
    }
}

/// <summary>
/// 耐震条件（プロジェクト情報）に対して確定した表示・編集ガード用の値オブジェクト。
/// </summary>
public sealed record SeismicProjectParameterDisplayDecisionValueObject
{
    /// <param name="resolvedSeismicClass">
    /// 確定した耐震クラス。
    /// </param>
    /// <param name="seismicClassSource">
    /// 耐震クラスの由来。
    /// </param>
    /// <param name="standardSeismicIntensityDecision">
    /// 標準震度（値＋由来）。
    /// </param>
    /// <param name="regionalCoefficientDecision">
    /// 地域係数（値＋由来）。
    /// </param>
    /// <param name="horizontalSeismicIntensityDecision">
    /// 水平震度（値＋由来）。
    /// </param>
    /// <param name="verticalSeismicIntensityDecision">
    /// 鉛直震度（値＋由来）。
    /// </param>
    /// <param name="busductMaxHangingSpanDecision">
    /// バスダクト最大吊支持間隔（値＋由来）。
    /// </param>
    /// <param name="busductMaxHangingSpanExceedsMax">
    /// 入力値が規格最大値を超えている場合に<c>true</c>。
    /// </param>
    public SeismicProjectParameterDisplayDecisionValueObject(
        SeismicClassEnum resolvedSeismicClass,
        SeismicParameterValueSourceEnum seismicClassSource,
        ParameterDecisionValueObject standardSeismicIntensityDecision,
        ParameterDecisionValueObject regionalCoefficientDecision,
        ParameterDecisionValueObject horizontalSeismicIntensityDecision,
        ParameterDecisionValueObject verticalSeismicIntensityDecision,
        ParameterDecisionValueObject busductMaxHangingSpanDecision,
        bool busductMaxHangingSpanExceedsMax)
    {
        ResolvedSeismicClass = resolvedSeismicClass;
        SeismicClassSource = seismicClassSource;
        // Each decision object must be present, though its own Value may still be null.
        ArgumentNullException.ThrowIfNull(standardSeismicIntensityDecision);
        ArgumentNullException.ThrowIfNull(regionalCoefficientDecision);
        ArgumentNullException.ThrowIfNull(horizontalSeismicIntensityDecision);
        ArgumentNullException.ThrowIfNull(verticalSeismicIntensityDecision);
        ArgumentNullException.ThrowIfNull(busductMaxHangingSpanDecision);
        StandardSeismicIntensityDecision = standardSeismicIntensityDecision;
        RegionalCoefficientDecision = regionalCoefficientDecision;
        HorizontalSeismicIntensityDecision = horizontalSeismicIntensityDecision;
        VerticalSeismicIntensityDecision = verticalSeismicIntensityDecision;
        BusductMaxHangingSpanDecision = busductMaxHangingSpanDecision;
        // The flag is stored as given and is not compared with the span decision's value here.
        BusductMaxHangingSpanExceedsMax = busductMaxHangingSpanExceedsMax;
    }

    public SeismicClassEnum ResolvedSeismicClass { get; }

    public SeismicParameterValueSourceEnum SeismicClassSource { get; }

    public ParameterDecisionValueObject StandardSeismicIntensityDecision { get; }

    public ParameterDecisionValueObject RegionalCoefficientDecision { get; }

    public ParameterDecisionValueObject HorizontalSeismicIntensityDecision { get; }

    public ParameterDecisionValueObject VerticalSeismicIntensityDecision { get; }

    public ParameterDecisionValueObject BusductMaxHangingSpanDecision { get; }

    public bool BusductMaxHangingSpanExceedsMax { get; }
}

/// <summary>
/// 耐震条件（プロジェクト情報）の確定済み既定値を表す値オブジェクト。
/// </summary>
public sealed record SeismicProjectParameterDefaultsValueObject
{
    /// <summary>
    /// 耐震条件（プロジェクト情報）の確定済み既定値を生成します。
    /// </summary>
    /// <param name="seismicClass">
    /// 耐震クラス（S/A/B）。
    /// </param>
    /// <param name="regionalCoefficient">
    /// 地域係数。0より大きい有限値。
    /// </param>
    /// <param name="busductMaxHangingSpan">
    /// バスダクトの最大吊り支持間隔[m]。 3以下。
    /// </param>
    public SeismicProjectParameterDefaultsValueObject(
        string seismicClass,
        double regionalCoefficient,
        double busductMaxHangingSpan)
    {
        // Null, empty or whitespace-only text is rejected with ArgumentException before any
        // parsing is tried.
        if (string.IsNullOrWhiteSpace(seismicClass))
        {
            throw new ArgumentException("耐震クラスは必須です。", nameof(seismicClass));
        }

        // The same finite-positive rule used for saved settings, but here a bad value throws; for
        // example 0 or NaN raises ArgumentOutOfRangeException.
        if (double.IsNaN(regionalCoefficient) || double.IsInfinity(regionalCoefficient) || regionalCoefficient <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(regionalCoefficient), "地域係数は0より大きい有限の値である必要があります。");
        }

        // Validate returns a pair: whether the span is valid, and whether it failed by exceeding
        // the maximum, which selects the error message.
        var (busductMaxHangingSpanIsValid, busductMaxHangingSpanExceedsMax) =
            ObteRo.Domain.Seismic.BusductMaxHangingSpanValueObject.Validate(busductMaxHangingSpan);
        if (!busductMaxHangingSpanIsValid)
        {
            // Above the maximum, the message shows MaxValue with up to two decimals.
            if (busductMaxHangingSpanExceedsMax)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(busductMaxHangingSpan),
                    $"バスダクトの最大吊り支持間隔は{ObteRo.Domain.Seismic.BusductMaxHangingSpanValueObject.MaxValue:0.##}以下である必要があります。");
            }

            // Any other invalid span gets the general message about needing a positive finite
            // value.
            throw new ArgumentOutOfRangeException(
                nameof(busductMaxHangingSpan),
                "バスダクトの最大吊り支持間隔は0より大きい有限の値である必要があります。");
        }

        // The class is parsed only after both numbers pass, so with a bad class and a bad number
        // the numeric error is reported first.
        var seismicClassValueObject = ObteRo.Domain.Seismic.SeismicClassValueObject.CreateOrDefault(seismicClass)
            ?? throw new ArgumentOutOfRangeException(nameof(seismicClass), "耐震クラスは S/A/B のいずれかである必要があります。");

        // Stored as ToString of the parsed value, which matches how the settings record stores its
        // class.
        SeismicClass = seismicClassValueObject.Value.ToString();
        RegionalCoefficient = regionalCoefficient;
        // Both numbers are stored exactly as given once they have been checked.
        BusductMaxHangingSpan = busductMaxHangingSpan;
    }

    /// <summary>
    /// 耐震クラス（S/A/B）。
    /// </summary>
    public string SeismicClass { get; }

    /// <summary>
    /// 地域係数。
    /// </summary>
    public double RegionalCoefficient { get; }

    /// <summary>
    /// バスダクトの最大吊り支持間隔[m]。
    /// </summary>
    public double BusductMaxHangingSpan { get; }
}
