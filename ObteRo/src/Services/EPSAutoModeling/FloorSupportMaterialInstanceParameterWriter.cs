/*
 * Writes system pitch and system count onto a placed floor support instance, trying several
 * parameter names because families may name them differently. Each setter uses the first candidate
 * parameter present on the instance and converts the value to that parameter's storage type;
 * otherwise it reports a warning. A single flag limits warnings to one per writer across both
 * setters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace ObteRo.Services.EPSAutoModeling;

internal sealed class FloorSupportMaterialInstanceParameterWriter
{
    /// <summary>
    /// Tried in order; the first name found on the instance wins.
    /// </summary>
    private readonly string[] _systemPitchParameterCandidates =
    {
        "系統間ピッチ",
        "系統ピッチ",
        "系統間ﾋﾟｯﾁ",
        "SystemPitch",
        "SystemPitchMm",
        "Pitch",
        "ピッチ"
    };

    private readonly string[] _systemCountParameterCandidates =
    {
        "系統数",
        "系統No",
        "系統番号",
        "SystemCount",
        "SystemNo",
        "SystemIndex",
        "Count"
    };

    private bool _warningShown;

    public void TrySetSystemPitchMm(FamilyInstance instance, double pitchMm, ICollection<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(warnings);

        // A NaN pitch means there is nothing to write.
        if (double.IsNaN(pitchMm))
            return;

        Parameter? parameter = FindParameter(instance, _systemPitchParameterCandidates);
        if (parameter == null)
        {
            ShowWarningOnce(warnings, "床支持鋼材に「系統間ピッチ」パラメータが見つからないため、ピッチを設定できませんでした。");
            return;
        }

        if (parameter.StorageType == StorageType.Double)
        {
            // Double parameters hold length in Revit internal units, so millimetres are converted;
            // for example, 600 mm becomes about 1.969 ft.
            double internalValue = UnitUtils.ConvertToInternalUnits(pitchMm, UnitTypeId.Millimeters);
            parameter.Set(internalValue);
            return;
        }

        if (parameter.StorageType == StorageType.String)
        {
            // String parameters get at most three decimals in invariant format; for example, 600.5
            // gives "600.5" and 600 gives "600".
            parameter.Set(pitchMm.ToString("0.###", CultureInfo.InvariantCulture));
            return;
        }

        ShowWarningOnce(warnings, "床支持鋼材のピッチパラメータの型が想定外のため、ピッチを設定できませんでした。");
    }

    public void TrySetSystemCount(FamilyInstance instance, int systemCount, ICollection<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(warnings);

        // Zero or negative counts are not written.
        if (systemCount <= 0)
            return;

        Parameter? parameter = FindParameter(instance, _systemCountParameterCandidates);
        if (parameter == null)
        {
            ShowWarningOnce(warnings, "床支持鋼材に「系統数」パラメータが見つからないため、系統数を設定できませんでした。");
            return;
        }

        if (parameter.StorageType == StorageType.Integer)
        {
            parameter.Set(systemCount);
            return;
        }

        if (parameter.StorageType == StorageType.Double)
        {
            parameter.Set((double)systemCount);
            return;
        }

        if (parameter.StorageType == StorageType.String)
        {
            parameter.Set(systemCount.ToString(CultureInfo.InvariantCulture));
            return;
        }

        ShowWarningOnce(warnings, "床支持鋼材の系統数パラメータの型が想定外のため、系統数を設定できませんでした。");
    }

    private Parameter? FindParameter(FamilyInstance instance, IReadOnlyList<string> candidateNames)
    {
        foreach (string candidateName in candidateNames)
        {
            Parameter? parameter = instance.LookupParameter(candidateName);
            if (parameter != null)
                return parameter;
        }

        return null;
    }

    /// <summary>
    /// The flag is shared by all messages, so once this writer has added one warning, every later
    /// warning from it is dropped.
    /// </summary>
    private void ShowWarningOnce(ICollection<string> warnings, string message)
    {
        if (_warningShown)
            return;
        warnings.Add(message);
        _warningShown = true;
    }
}
