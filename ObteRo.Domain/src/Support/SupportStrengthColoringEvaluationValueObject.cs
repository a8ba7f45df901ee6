using ObteRo.Domain.Instance;
using ObteRo.Domain.SupportPart;

namespace ObteRo.Domain.Support
{
    /// <summary>
    /// 支持材強度の色付け評価値オブジェクトです。
    /// </summary>
    /// <remarks>
    /// 配材対象族ロールごとの要素と、支持材全体の水平・鉛直方向判定をまとめた結果です。
    /// </remarks>
    public sealed record SupportStrengthColoringEvaluationValueObject
    {
        /// <summary>
        /// 配材対象族ロールごとのInstanceElementId一覧を取得します。
        /// </summary>
        public IReadOnlyDictionary<MemberRole, IReadOnlyList<ElementIdValueObject>> MembersByRole { get; }

        /// <summary>
        /// 支持材全体の水平方向判定を取得します。
        /// </summary>
        public SupportStrengthDecisionValueObject HorizontalDecision { get; }

        /// <summary>
        /// 支持材全体の鉛直方向判定を取得します。
        /// </summary>
        public SupportStrengthDecisionValueObject VerticalDecision { get; }

        /// <summary>
        /// SupportStrengthColoringEvaluationValueObject クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="membersByRole">
        /// 配材対象族ロールごとのInstanceElementId一覧です。
        /// </param>
        /// <param name="horizontalDecision">
        /// 支持材全体の水平方向判定です。
        /// </param>
        /// <param name="verticalDecision">
        /// 支持材全体の鉛直方向判定です。
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// いずれかの引数が null の場合に送出します。
        /// </exception>
        public SupportStrengthColoringEvaluationValueObject(
            IReadOnlyDictionary<MemberRole, IReadOnlyList<ElementIdValueObject>> membersByRole,
            SupportStrengthDecisionValueObject horizontalDecision,
            SupportStrengthDecisionValueObject verticalDecision)
        {
            // All three arguments are required. A null in any of them throws before anything is
            // assigned, so an instance never holds a null member map or decision.
            ArgumentNullException.ThrowIfNull(membersByRole);
            ArgumentNullException.ThrowIfNull(horizontalDecision);
            ArgumentNullException.ThrowIfNull(verticalDecision);
            // The map is kept as given, without copying. Only the map itself is null-checked, not
            // the lists it holds, and an empty map is accepted.
            MembersByRole = membersByRole;
            HorizontalDecision = horizontalDecision;
            VerticalDecision = verticalDecision;
        }
    }
}
