/*
 * Validates a bus duct split: the component must be a Duct of shape HD, and its total length must
 * exceed the first split length. Both methods return (false, message) on failure and (true, null)
 * otherwise.
 */
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Routing;

/// <summary>
/// バスダクト分割に関するドメインサービス
/// </summary>
public static class SplitRouteDomainService
{
    /// <summary>
    /// ルート割付対象（バスダクト）の妥当性を確認する
    /// </summary>
    public static (bool isValid, string? errorMessage) ValidateBusductForSplit(IRoutingComponent component)
    {
        ArgumentNullException.ThrowIfNull(component);

        // Type is checked before shape, so a non-duct component gets the type message even when
        // its shape is HD.
        if (component.Type != ComponentType.Duct)
        {
            return (false, "ルート割付はバスダクトのみ対象です。\nバスダクトを選択してください。");
        }

        if (component.Shape != ComponentShape.HD)
        {
            return (false, "ルート割付は本体ダクト（HD）のみ対象です。\n本体ダクトを選択してください。");
        }

        return (true, null);
    }

    /// <summary>
    /// 分割条件を確認する
    /// </summary>
    public static (bool isValid, string? errorMessage) ValidateSplitConditions(
        double totalLength,
        SplitLengthsValueObject splitLengths)
    {
        ArgumentNullException.ThrowIfNull(splitLengths);

        // Only the first split length is compared with the total; later lengths are not checked
        // here.
        var firstLength = splitLengths.GetLengthAt(0);
        // Equal lengths are rejected. Example: a total of 3000 with a first length of 3000 fails,
        // while a total of 3001 passes.
        if (totalLength <= firstLength)
        {
            return (false, "バスダクトの長さが割付寸法以下です。\n分割できません。");
        }

        return (true, null);
    }
}
