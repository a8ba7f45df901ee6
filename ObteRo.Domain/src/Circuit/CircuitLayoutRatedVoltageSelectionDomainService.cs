/*
 * Rated-voltage rules for circuit layout. Only SHV lets the user pick a voltage, and every other
 * model uses the fixed 600V default. The pickable list is filtered from voltages collected from
 * family types.
 */
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Circuit;

/// <summary>
/// 回路設計での定格電圧の選択を扱うドメインサービス。
/// 高圧（SHV）のみ定格電圧を選択でき、それ以外は600V固定。
/// </summary>
public static class CircuitLayoutRatedVoltageSelectionDomainService
{
    /// <summary>
    /// 定格電圧を選択できる型式かを判定する。
    /// </summary>
    public static bool CanEdit(ComponentModel model)
    {
        return model == ComponentModel.SHV;
    }

    /// <summary>
    /// 選択できない型式の固定定格電圧（600V）を返す。
    /// </summary>
    public static RatedVoltageValueObject GetFixedRatedVoltage()
    {
        return RatedVoltageValueObject.Default600V;
    }

    /// <summary>
    /// ファミリタイプから集めた定格電圧から、選択可能な高圧の定格電圧を重複なく昇順で返す。
    /// </summary>
    public static IReadOnlyList<RatedVoltageValueObject> CreateEditableOptions(IReadOnlyList<RatedVoltageValueObject> allOptions)
    {
        ArgumentNullException.ThrowIfNull(allOptions);
        // Filtering runs before Distinct, which relies on the value object's own equality. Sorting
        // by Value gives ascending order, and an empty input yields an empty list.
        return allOptions
            .Where(option => option.IsSelectableHighVoltage())
            .Distinct()
            .OrderBy(option => option.Value)
            .ToList();
    }

    /// <summary>
    /// ファミリタイプの定格電圧が指定の定格電圧と一致するかを判定する。
    /// 定格電圧を持たないファミリタイプは固定定格電圧（600V）として扱う。
    /// </summary>
    public static bool MatchesFamilyTypeRatedVoltage(
        RatedVoltageValueObject? familyTypeRatedVoltage,
        RatedVoltageValueObject ratedVoltage)
    {
        ArgumentNullException.ThrowIfNull(ratedVoltage);
        // Compares numeric values, not objects. A null family-type voltage stands for the fixed
        // default, so it matches only a 600V request.
        return (familyTypeRatedVoltage ?? GetFixedRatedVoltage()).Value == ratedVoltage.Value;
    }
}
