/*
 * Switches the yes/no kind parameters of a placed floor support bracket. Each call first turns the
 * fixed, clamp, mid and spring switches off without logging, and then turns on only the switch
 * that matches the marker kind, logging any failure. Every switch is looked up two ways, by exact
 * name and by substring match over all parameters, each on both the instance and its type. A write
 * is attempted only on an integer parameter that is not read-only and currently holds 0, 1 or -1.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ObteRo.Models.EPSAutoModeling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Services.EPSAutoModeling;

public sealed class FloorSupportBracketInstanceParameterWriter
{
    /// <summary>
    /// Exact names for each switch group; the substring pass reuses these lists as tokens, except
    /// for spring, which has its own token list.
    /// </summary>
    private readonly IReadOnlyList<string> _fixedParameterNames = new[] { "固定" };
    private readonly IReadOnlyList<string> _clampParameterNames = new[] { "クランプ" };
    private readonly IReadOnlyList<string> _midParameterNames = new[] { "中間" };
    private readonly IReadOnlyList<string> _springParameterNames = new[] { "スプリング", "SP支持", "SP", "スプリング床支持" };
    /// <summary>
    /// Substring tokens for the scan pass. Names such as スプリング床支持 and スプリング支持 contain スプリング, so
    /// they are still reached. A parameter named exactly SP is handled by the exact-name pass only.
    /// </summary>
    private readonly IReadOnlyList<string> _springTokenNames = new[] { "スプリング", "SP支持" };

    /// <summary>
    /// Each kind's branch ends after setting its own switch; any other kind leaves all four
    /// switches off.
    /// </summary>
    public void ApplyKindParameters(
        FamilyInstance instance,
        EPSAutoModelingFloorBottomMarkerKind markerKind,
        ICollection<string> warnings,
        string warningContext)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(warningContext);

        // 既定配置時の付随設定は必ず OFF に戻す
        TrySetYesNoAll(instance, _fixedParameterNames, value: false, logFailures: false, warnings, warningContext);
        TrySetYesNoAll(instance, _clampParameterNames, value: false, logFailures: false, warnings, warningContext);
        TrySetYesNoAll(instance, _midParameterNames, value: false, logFailures: false, warnings, warningContext);
        TrySetYesNoAll(instance, _springParameterNames, value: false, logFailures: false, warnings, warningContext);

        // The substring pass reaches switches on the instance or type whose names only contain a
        // token, which the exact-name pass misses.
        TrySetYesNoByContainsTokens(instance, _fixedParameterNames, value: false, logFailures: false, warnings, warningContext);
        TrySetYesNoByContainsTokens(instance, _clampParameterNames, value: false, logFailures: false, warnings, warningContext);
        TrySetYesNoByContainsTokens(instance, _midParameterNames, value: false, logFailures: false, warnings, warningContext);
        TrySetYesNoByContainsTokens(instance, _springTokenNames, value: false, logFailures: false, warnings, warningContext);

        if (markerKind == EPSAutoModelingFloorBottomMarkerKind.FixedSupportMaterial)
        {
            // applied is true when the exact pass or the substring pass wrote at least one
            // parameter; the missing-switch warning is added only when neither did.
            var applied = TrySetYesNoAll(instance, _fixedParameterNames, value: true, logFailures: true, warnings, warningContext);
            applied |= TrySetYesNoByContainsTokens(instance, _fixedParameterNames, value: true, logFailures: true, warnings, warningContext);
            if (!applied)
            {
                warnings.Add(warningContext + ": 固定支持の切り替えパラメータが見つからないため種類を設定できません。");
            }

            return;
        }

        if (markerKind == EPSAutoModelingFloorBottomMarkerKind.MidSupportMaterial)
        {
            var applied = TrySetYesNoAll(instance, _midParameterNames, value: true, logFailures: true, warnings, warningContext);
            applied |= TrySetYesNoByContainsTokens(instance, _midParameterNames, value: true, logFailures: true, warnings, warningContext);
            if (!applied)
            {
                warnings.Add(warningContext + ": 中間支持の切り替えパラメータが見つからないため種類を設定できません。");
            }

            return;
        }

        if (markerKind == EPSAutoModelingFloorBottomMarkerKind.SpringSupportMaterial)
        {
            var applied = TrySetYesNoAll(instance, _springParameterNames, value: true, logFailures: true, warnings, warningContext);
            applied |= TrySetYesNoByContainsTokens(instance, _springTokenNames, value: true, logFailures: true, warnings, warningContext);
            if (!applied)
            {
                warnings.Add(warningContext + ": スプリング支持の切り替えパラメータが見つからないため種類を設定できません。");
            }
        }
    }

    /// <summary>
    /// Returns true if at least one name was written on the instance or the type; blank names are
    /// skipped.
    /// </summary>
    private bool TrySetYesNoAll(
        FamilyInstance instance,
        IReadOnlyList<string> parameterNames,
        bool value,
        bool logFailures,
        ICollection<string> warnings,
        string warningContext)
    {
        var changed = false;
        foreach (var name in parameterNames)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            if (TrySetYesNoByExactName(instance, name, value, logFailures, warnings, warningContext))
            {
                changed = true;
            }
        }

        return changed;
    }

    private bool TrySetYesNoByContainsTokens(
        FamilyInstance instance,
        IReadOnlyList<string> tokens,
        bool value,
        bool logFailures,
        ICollection<string> warnings,
        string warningContext)
    {
        // An empty token list touches nothing.
        if (tokens.Count == 0)
        {
            return false;
        }

        var changed = false;

        // Instance-level parameters
        changed |= TrySetYesNoByContainsTokensCore(instance, instance.Parameters, tokens, value, logFailures, warnings, warningContext);

        // Type (FamilySymbol) parameters (e.g., when template parameters live on symbol)
        var symbol = instance.Symbol;
        if (symbol is not null)
        {
            changed |= TrySetYesNoByContainsTokensCore(instance, symbol.Parameters, tokens, value, logFailures, warnings, warningContext);
        }

        return changed;
    }

    /// <summary>
    /// The instance and type parameters are tried independently, so both can be written in one
    /// call; the result is true if either write succeeds.
    /// </summary>
    private bool TrySetYesNoByExactName(
        FamilyInstance instance,
        string parameterName,
        bool value,
        bool logFailures,
        ICollection<string> warnings,
        string warningContext)
    {
        var changed = false;

        // Instance-level parameter
        var instanceParameter = instance.LookupParameter(parameterName);
        if (TrySetYesNoParameter(instanceParameter, value, logFailures, warnings, warningContext))
        {
            changed = true;
        }

        // Type (FamilySymbol) parameter, when switching is defined on Type Properties
        var symbol = instance.Symbol;
        if (symbol is not null)
        {
            var typeParameter = symbol.LookupParameter(parameterName);
            if (TrySetYesNoParameter(typeParameter, value, logFailures, warnings, warningContext))
            {
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Scans every parameter in the given set and writes those that look like yes/no and whose
    /// names contain any token, ignoring case.
    /// </summary>
    private bool TrySetYesNoByContainsTokensCore(
        FamilyInstance instance,
        ParameterSet parameterSet,
        IReadOnlyList<string> tokens,
        bool value,
        bool logFailures,
        ICollection<string> warnings,
        string warningContext)
    {
        var changed = false;
        foreach (Autodesk.Revit.DB.Parameter parameter in parameterSet)
        {
            var definition = parameter.Definition;
            if (definition is null)
            {
                continue;
            }

            var parameterName = definition.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(parameterName))
            {
                continue;
            }

            if (!IsYesNoLike(parameter))
            {
                continue;
            }

            // Names containing 本数 or 色 are never switched, even when they contain a token and hold
            // 0, 1 or -1.
            if (parameterName.Contains("本数", StringComparison.OrdinalIgnoreCase)
                || parameterName.Contains("色", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var match = false;
            foreach (var token in tokens)
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    continue;
                }

                // Example: the token スプリング matches a parameter named スプリング床支持.
                if (parameterName.Contains(token, StringComparison.OrdinalIgnoreCase))
                {
                    match = true;
                    break;
                }
            }

            if (!match)
            {
                continue;
            }

            if (TrySetYesNoParameter(parameter, value, logFailures, warnings, warningContext))
            {
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// A read-only parameter is reported only when logFailures is set, which in ApplyKindParameters
    /// is the turn-on pass; the turn-off pass stays silent.
    /// </summary>
    private bool TrySetYesNoParameter(
        Autodesk.Revit.DB.Parameter? parameter,
        bool value,
        bool logFailures,
        ICollection<string> warnings,
        string warningContext)
    {
        if (parameter is null)
        {
            return false;
        }

        if (!IsYesNoLike(parameter))
        {
            return false;
        }

        if (parameter.IsReadOnly)
        {
            if (logFailures)
            {
                warnings.Add(warningContext + ": 読み取り専用のため設定できません。Name:" + parameter.Definition?.Name);
            }

            return false;
        }

        // Revit Yes/No は環境差で 0/1 or -1/1 となることがあるため両対応する
        if (!value)
        {
            return TrySetYesNoParameterCore(parameter, 0, logFailures, warnings, warningContext);
        }

        // -1 is tried only when writing 1 reports failure.
        if (TrySetYesNoParameterCore(parameter, 1, logFailures, warnings, warningContext))
        {
            return true;
        }

        return TrySetYesNoParameterCore(parameter, -1, logFailures, warnings, warningContext);
    }

    /// <summary>
    /// An integer parameter currently holding 0, 1 or -1 counts as yes/no. Any other value, or a
    /// read that throws, excludes it, so an integer holding 2 is never written.
    /// </summary>
    private bool IsYesNoLike(Autodesk.Revit.DB.Parameter parameter)
    {
        if (parameter.StorageType != StorageType.Integer)
        {
            return false;
        }

        int v;
        try
        {
            v = parameter.AsInteger();
        }
        catch
        {
            return false;
        }

        return v == 0 || v == 1 || v == -1;
    }

    /// <summary>
    /// Parameter.Set returns false when the value is rejected; that result is passed back and, when
    /// logFailures is set, recorded with the name and value.
    /// </summary>
    private bool TrySetYesNoParameterCore(
        Autodesk.Revit.DB.Parameter parameter,
        int intValue,
        bool logFailures,
        ICollection<string> warnings,
        string warningContext)
    {
        if (!parameter.Set(intValue))
        {
            if (logFailures)
            {
                warnings.Add($"{warningContext}: パラメータの設定に失敗しました。Name:{parameter.Definition?.Name} Value:{intValue}");
            }

            return false;
        }

        return true;
    }
}
