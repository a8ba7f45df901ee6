/*
 * Writes a system name into a Revit family instance's system number parameter, trying 系統No first
 * and then SystemNo, both matched case-insensitively. Only writable parameters owned by the
 * instance itself qualify. The trimmed text is stored as a string, or parsed to an integer or
 * double to fit the parameter's storage type. TryApply reports the reason for a failure, while
 * Apply discards it. Calls must run inside an open transaction, as Revit requires for parameter
 * changes.
 */
using Autodesk.Revit.DB;

namespace ObteRo.Services.EPSAutoModeling;

internal sealed class EpsAutoModelingSystemNoParameterWriter
{
    public void Apply(FamilyInstance instance, string systemName)
    {
        TryApply(instance, systemName, out _);
    }

    public bool TryApply(FamilyInstance instance, string systemName, out string? failureReason)
    {
        ArgumentNullException.ThrowIfNull(instance);

        failureReason = null;
        // Blank names are rejected before any parameter lookup, and surrounding whitespace is
        // trimmed from any other name.
        if (string.IsNullOrWhiteSpace(systemName))
        {
            failureReason = "値が空です。";
            return false;
        }

        var trimmedValue = systemName.Trim();
        var parameter = FindWritableInstanceParameter(instance, "系統No")
            ?? FindWritableInstanceParameter(instance, "SystemNo");

        if (parameter is null)
        {
            failureReason = "書き込み可能な 系統No / SystemNo パラメータが見つかりません。";
            return false;
        }

        return TryApplyValue(parameter, trimmedValue, out failureReason);
    }

    private Parameter? FindWritableInstanceParameter(FamilyInstance instance, string parameterName)
    {
        // Skips parameters owned by another element, then those with blank or non-matching names,
        // then read-only ones. The first parameter passing all checks is returned.
        foreach (Parameter parameter in instance.Parameters)
        {
            if (parameter.Element?.Id != instance.Id)
            {
                continue;
            }

            var definitionName = parameter.Definition?.Name;
            if (string.IsNullOrWhiteSpace(definitionName))
            {
                continue;
            }

            if (!string.Equals(definitionName, parameterName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (parameter.IsReadOnly)
            {
                continue;
            }

            return parameter;
        }

        return null;
    }

    /// <summary>
    /// Numbers are parsed with the current culture. Element-id and other storage types are not
    /// written and produce a failure reason.
    /// </summary>
    private bool TryApplyValue(Parameter parameter, string value, out string? failureReason)
    {
        failureReason = null;
        switch (parameter.StorageType)
        {
            case StorageType.String:
                parameter.Set(value);
                return true;
            case StorageType.Integer:
                if (int.TryParse(value, out var intValue))
                {
                    parameter.Set(intValue);
                    return true;
                }

                failureReason = $"整数へ変換できません。値:{value}";
                return false;
            case StorageType.Double:
                if (double.TryParse(value, out var doubleValue))
                {
                    parameter.Set(doubleValue);
                    return true;
                }

                failureReason = $"実数へ変換できません。値:{value}";
                return false;
            default:
                failureReason = $"未対応の StorageType です。Type:{parameter.StorageType}";
                return false;
        }
    }
}
