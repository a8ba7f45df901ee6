/*
 * Writes a string value into a named instance parameter of a family instance, converting the value
 * to the parameter's storage type. The first writable parameter that belongs to the instance and
 * matches the name case-insensitively is used. The method returns false with a reason when no
 * parameter is found, when the value cannot be parsed, or when the storage type has no handler.
 */
using System;
using System.Linq;

using Autodesk.Revit.DB;

namespace ObteRo.Services.EPSAutoModeling;

/// <summary>
/// 必須のインスタンスパラメータへ値をセットする責務を記述するクラスです。
/// </summary>
internal sealed class EpsAutoModelingRequiredInstanceParameterWriter
{
    public bool TryApply(
        FamilyInstance instance,
        string parameterName,
        string value,
        out string failureReason)
    {
        ArgumentNullException.ThrowIfNull(instance);

        // Stays null on success and is set only on the false paths.
        failureReason = null;

        // The element-id check keeps only parameters owned by this instance itself.
        var parameter = instance.Parameters
            .Cast<Parameter>()
            .FirstOrDefault(candidate =>
                candidate.Element?.Id == instance.Id &&
                !candidate.IsReadOnly &&
                string.Equals(candidate.Definition?.Name, parameterName, StringComparison.OrdinalIgnoreCase));
        
        if (parameter is null)
        {
            failureReason = "書き込み可能なインスタンスパラメータが見つかりません。";

            return false;
        }
        
        // Integer and double values are parsed with the current culture. Storage types not listed
        // here, such as ElementId, fall to the default case and report a failure.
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
