/*
 * Narrows precomputed support span results to the components in the strength scope, and folds
 * per-component strength evaluations into one color per member Element ID.
 * SelectTargetSupportSpanResults keeps each span result whose attached component is in scope and
 * whose horizontal strength span total is above zero, with at most one result per support.
 * BuildMemberColors and ApplyRoleDecision share a working dictionary. Every horizontal and
 * vertical decision is merged into it per member with Max, and then only the resulting colors are
 * returned. The two public methods share no state and can be called independently.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.SupportPart;

namespace ObteRo.Domain.Support;

public sealed class SupportStrengthColoringDomainService
{
    // SupportSpanCalculationDomainService で計算した全長サポート単位の水平/垂直負担支持間長を、
    // 色塗りリクエストの構成要素 Element ID 対象範囲で絞り込む。
    public IReadOnlyList<SupportSpanCalculationResultValueObject> SelectTargetSupportSpanResults(
        SeismicTargetScopeResultValueObject targetScopeResult,
        IReadOnlyList<SupportSpanCalculationResultValueObject> supportSpanResults)
    {
        ArgumentNullException.ThrowIfNull(targetScopeResult);
        ArgumentNullException.ThrowIfNull(supportSpanResults);

        // Scope IDs go into a set so each membership test below is a hash lookup and repeated IDs
        // collapse.
        var targetElementIds = new HashSet<ElementIdValueObject>();
        foreach (var strengthScopeComponentId in targetScopeResult.StrengthScopeComponentIds)
        {
            targetElementIds.Add(strengthScopeComponentId);
        }

        var visibleSupportIds = new HashSet<ElementIdValueObject>();
        var selectedResults = new List<SupportSpanCalculationResultValueObject>();
        for (var index = 0; index < supportSpanResults.Count; index++)
        {
            var supportSpanResult = supportSpanResults[index];
            // Set.Add runs last, so a support is claimed only once its entry passes both earlier
            // checks: for entries A (total 0) then A (total 2), the first is dropped without
            // registering A and the second is kept, and a later third A would then be skipped.
            if (targetElementIds.Contains(supportSpanResult.AttachedComponentElementId)
                && !(supportSpanResult.HorizontalSupportSpanForStrengthCalculation.Total <= 0)
                && visibleSupportIds.Add(supportSpanResult.SupportElementId))
            {
                selectedResults.Add(supportSpanResult);
            }
        }

        return selectedResults;
    }

    // 構成要素 Element ID 単位の強さ評価を、部材 Element ID 単位の上書き可能な色に集約する。
    public IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> BuildMemberColors(
        IReadOnlyList<SupportStrengthColoringEvaluationValueObject> evaluations)
    {
        ArgumentNullException.ThrowIfNull(evaluations);

        // 強さに使う全構成要素の評価結果を、内部Element ID単位の最大値へ集約する。
        var memberDecisions = new Dictionary<ElementIdValueObject, SupportStrengthDecisionValueObject>();
        for (var index = 0; index < evaluations.Count; index++)
        {
            var evaluation = evaluations[index];
            ApplyRoleDecision(
                memberDecisions,
                evaluation.MembersByRole,
                MemberRole.Horizontal,
                evaluation.HorizontalDecision);
            ApplyRoleDecision(
                memberDecisions,
                evaluation.MembersByRole,
                MemberRole.Vertical,
                evaluation.VerticalDecision);
        }

        var memberColors = new Dictionary<ElementIdValueObject, RgbColorValueObject>();
        foreach (var memberDecision in memberDecisions)
        {
            memberColors[memberDecision.Key] = memberDecision.Value.Color;
        }

        return memberColors;
    }

    private static void ApplyRoleDecision(
        IDictionary<ElementIdValueObject, SupportStrengthDecisionValueObject> memberDecisions,
        IReadOnlyDictionary<MemberRole, IReadOnlyList<ElementIdValueObject>> membersByRole,
        MemberRole role,
        SupportStrengthDecisionValueObject decision)
    {
        // 現在の役割に存在しない鋼材方向だけのロールでは、欠けた区分を無理に評価しない。
        if (!membersByRole.TryGetValue(role, out var memberIdsByRole))
        {
            // A role absent from the evaluation leaves its members untouched, so a member appears
            // in the result only if some evaluation lists it under the horizontal or vertical
            // role.
            return;
        }

        for (var index = 0; index < memberIdsByRole.Count; index++)
        {
            var memberId = memberIdsByRole[index];
            // 同じ鋼材が複数の役割を持つ場合は最大色を採用する。
            if (memberDecisions.TryGetValue(memberId, out var existingDecision))
            {
                memberDecisions[memberId] = existingDecision.Max(decision);
            }
            else
            {
                memberDecisions[memberId] = decision;
            }
        }
    }
}
