/*
 * Decides which seismic project parameters to display and where each value came from: the project,
 * a default, or neither. ResolveDisplayDecision is the single public entry point. It first picks
 * the seismic class, then resolves each numeric parameter through private helpers that share the
 * IsPositive check. Everything is packed into one decision value object, together with the unit
 * warning flag produced by busduct validation. Standard, horizontal and vertical intensity read
 * only project values, while regional coefficient and busduct span can fall back to defaults.
 */
using ObteRo.Domain.Seismic;

namespace ObteRo.Domain.ProjectInfo;

/// <summary>
/// 地震專案參數顯示判斷純 Domain 服務。
/// </summary>
/// <remarks>
/// 不得依賴 Revit、WPF、IO 或 infrastructure/application/presentation 型別。
/// </remarks>
public sealed class SeismicProjectParameterDisplayDecisionDomainService
{
    /// <summary>
    /// 將專案參數、預設值與目前地震分級審查結果轉換為顯示用判斷結果。
    /// </summary>
    public SeismicProjectParameterDisplayDecisionValueObject ResolveDisplayDecision(
        SeismicProjectParameterValuesValueObject projectParameters,
        SeismicProjectParameterValuesValueObject defaultParameters,
        SeismicClassEnum currentSeismicClass)
    {
        // Only projectParameters is required; defaultParameters may be null and is read through
        // null-conditional access below, so a missing default set behaves like absent default
        // values.
        ArgumentNullException.ThrowIfNull(projectParameters);

        var seismicClass = SeismicClassValueObject.CreateOrDefault(projectParameters.SeismicClass);
        var defaultSeismicClass = SeismicClassValueObject.CreateOrDefault(defaultParameters?.SeismicClass);

        // 顯示用地震分級只用來呈現，不反推 SeismicClass 的章節判定標準。
        var displaySeismicClass = currentSeismicClass;
        // When neither project nor default class resolves, the caller's currentSeismicClass is
        // shown with source None. For example, both class values null gives (currentSeismicClass,
        // None).
        var displaySeismicClassSource = SeismicParameterValueSourceEnum.None;

        // Project class outranks the default class, which is consulted only when the project class
        // does not resolve.
        if (seismicClass is not null)
        {
            displaySeismicClass = seismicClass.Value;
            displaySeismicClassSource = SeismicParameterValueSourceEnum.Project;
        }
        else if (defaultSeismicClass is not null)
        {
            displaySeismicClass = defaultSeismicClass.Value;
            displaySeismicClassSource = SeismicParameterValueSourceEnum.Default;
        }

        // No default is passed here, so a default intensity is never shown. A project value of 0
        // or NaN gives (null, None).
        var (standardSeismicIntensity, standardSeismicIntensitySource) = ResolvePositiveValue(
            projectParameters.StandardSeismicIntensity);
        var standardSeismicIntensityDecision = new ParameterDecisionValueObject(
            standardSeismicIntensity,
            standardSeismicIntensitySource);

        // Example: project 0, default 1.2 gives (1.2, Default); project 0.8, default 1.2 gives
        // (0.8, Project).
        var (regionalCoefficient, regionalCoefficientSource) = ResolvePositiveValueWithDefault(
            projectParameters.RegionalCoefficient,
            defaultParameters?.RegionalCoefficient);
        var regionalCoefficientDecision = new ParameterDecisionValueObject(
            regionalCoefficient,
            regionalCoefficientSource);

        var (horizontalSeismicIntensity, horizontalSeismicIntensitySource) = ResolvePositiveValue(
            projectParameters.HorizontalSeismicIntensity);
        var horizontalSeismicIntensityDecision = new ParameterDecisionValueObject(
            horizontalSeismicIntensity,
            horizontalSeismicIntensitySource);

        var (verticalSeismicIntensity, verticalSeismicIntensitySource) = ResolvePositiveValue(
            projectParameters.VerticalSeismicIntensity);
        var verticalSeismicIntensityDecision = new ParameterDecisionValueObject(
            verticalSeismicIntensity,
            verticalSeismicIntensitySource);

        // The unit flag reflects validation of the project value only, and it is forwarded even
        // when the displayed span comes from the default.
        var (busductMaxHangingSpan, busductMaxHangingSpanSource, unitLooksIncorrect) =
            ResolveBusductMaxHangingSpan(
                projectParameters.BusductMaxHangingSpan,
                defaultParameters?.BusductMaxHangingSpan);
        var busductMaxHangingSpanDecision = new ParameterDecisionValueObject(
            busductMaxHangingSpan,
            busductMaxHangingSpanSource);

        return new SeismicProjectParameterDisplayDecisionValueObject(
            displaySeismicClass,
            displaySeismicClassSource,
            standardSeismicIntensityDecision,
            regionalCoefficientDecision,
            horizontalSeismicIntensityDecision,
            verticalSeismicIntensityDecision,
            busductMaxHangingSpanDecision,
            unitLooksIncorrect);
    }

    private static (double? Value, SeismicParameterValueSourceEnum Source) ResolvePositiveValue(
        double? projectValue)
    {
        if (IsPositive(projectValue))
            return (projectValue, SeismicParameterValueSourceEnum.Project);

        return (null, SeismicParameterValueSourceEnum.None);
    }

    private static (double? Value, SeismicParameterValueSourceEnum Source) ResolvePositiveValueWithDefault(
        double? projectValue,
        double? defaultValue)
    {
        if (IsPositive(projectValue))
            return (projectValue, SeismicParameterValueSourceEnum.Project);

        if (IsPositive(defaultValue))
            return (defaultValue, SeismicParameterValueSourceEnum.Default);

        return (null, SeismicParameterValueSourceEnum.None);
    }

    private static (double? Value, SeismicParameterValueSourceEnum Source, bool UnitLooksIncorrect)
        ResolveBusductMaxHangingSpan(double? projectValue, double? defaultValue)
    {
        // The project span is accepted by the value object's own Validate rule rather than by
        // IsPositive, so its acceptance range is whatever Validate enforces.
        var (isValid, unitLooksIncorrect) = BusductMaxHangingSpanValueObject.Validate(projectValue);
        if (isValid)
        {
            return (
                projectValue,
                SeismicParameterValueSourceEnum.Project,
                unitLooksIncorrect);
        }

        // The default span gets only the positivity check, not Validate, so it is not held to the
        // project value's rule.
        if (IsPositive(defaultValue))
        {
            return (
                defaultValue,
                SeismicParameterValueSourceEnum.Default,
                unitLooksIncorrect);
        }

        return (null, SeismicParameterValueSourceEnum.None, unitLooksIncorrect);
    }

    private static bool IsPositive(double? value)
    {
        // Null, NaN, both infinities, zero and negatives all return false. For example, 0.0 gives
        // false and 0.5 gives true.
        return value.HasValue
            && !double.IsNaN(value.Value)
            && !double.IsInfinity(value.Value)
            && value.Value > 0.0;
    }
}
