/*
 * Describes one support shape as an immutable record: a display name for the support type, its
 * parameter field definitions, and an operation-target type that defaults to None. Record equality
 * compares all three properties. For Fields, that comparison uses the list's own Equals, which for
 * ordinary lists is reference identity rather than matching contents.
 */
namespace ObteRo.Domain.Support
{
    /// <summary>
    /// 支持材の形状を表す定義値オブジェクトです。
    /// </summary>
    /// <remarks>
    /// 同じ支持材種別でも追加操作対象Typeが異なる定義を区別するため、
    /// 追加操作対象Typeも比較キーに含めます。
    /// </remarks>
    public sealed record SupportStructureDefinitionValueObject
    {
        /// <summary>
        /// 支持材種別の一覧表示名を取得します。
        /// </summary>
        public string SupportType { get; }

        /// <summary>
        /// 支持材パラメータ項目定義を取得します。
        /// </summary>
        public IReadOnlyList<SupportStructureFieldDefinitionValueObject> Fields { get; }

        /// <summary>
        /// 追加操作対象Typeを取得します。
        /// </summary>
        public SupportOperationTargetTypeEnum OperationType { get; }

        /// <summary>
        /// SupportStructureDefinitionValueObject クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="supportType">支持材種別です。</param>
        /// <param name="fields">支持材パラメータ項目定義です。</param>
        /// <param name="operationType">追加操作対象Typeです。</param>
        public SupportStructureDefinitionValueObject(
            string supportType,
            IReadOnlyList<SupportStructureFieldDefinitionValueObject> fields,
            SupportOperationTargetTypeEnum operationType = SupportOperationTargetTypeEnum.None)
        {
            // Rejects whitespace-only names as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(supportType))
            {
                throw new ArgumentException("支持材種別が空です。", nameof(supportType));
            }

            // Only null is rejected. An empty field list is accepted.
            ArgumentNullException.ThrowIfNull(fields);
            SupportType = supportType;
            Fields = fields;
            OperationType = operationType;
        }
    }
}
