/*
 * Decides whether outdoor and insulation parameters may be edited for a model, and clamps a
 * requested outdoor flag to match. SST and SHV lock editing, and any other model, including
 * Undefined, allows it. The string overloads first map a type name to a model, so a blank name
 * locks editing while an unrecognized name becomes Undefined and stays editable. The normalize
 * methods return the requested flag only when editing is allowed, and false otherwise.
 */
namespace ObteRo.Domain.StructuralComponent
{
    /// <summary>
    /// 屋外/保温の編集可否と入力正規化を扱うドメインサービス。
    /// </summary>
    public static class OutdoorParameterEditabilityDomainService
    {
        /// <summary>
        /// 指定したモデルで屋外/保温系パラメータの編集が可能かを判定する。
        /// </summary>
        /// <param name="model">モデル分類。</param>
        /// <returns>編集可能なら true。</returns>
        public static bool CanEdit(ComponentModel model)
            => model != ComponentModel.SST && model != ComponentModel.SHV;

        /// <summary>
        /// モデルタイプ名から編集可否を判定する。
        /// </summary>
        /// <param name="modelTypeName">モデルタイプ名。null/空は編集不可。</param>
        /// <returns>編集可能なら true、不正な入力は false。</returns>
        public static bool CanEdit(string? modelTypeName)
        {
            // Blank input is rejected before parsing because parsing would yield Undefined, which
            // counts as editable.
            if(string.IsNullOrWhiteSpace(modelTypeName))
            {
                return false;
            }
            var model = ParseModel(modelTypeName);
            return CanEdit(model);
        }

        /// <summary>
        /// モデルに応じて屋外/保温フラグを正規化する。
        /// </summary>
        /// <param name="isOutdoor">要求された屋外フラグ。</param>
        /// <param name="model">モデル分類。</param>
        /// <returns>正規化後の屋外フラグ。</returns>
        public static bool NormalizeOutdoorFlag(bool isOutdoor, ComponentModel model)
            => CanEdit(model) && isOutdoor;

        /// <summary>
        /// モデルタイプ名に応じて屋外/保温フラグを正規化する。
        /// </summary>
        /// <param name="isOutdoor">要求された屋外フラグ。</param>
        /// <param name="modelTypeName">モデルタイプ名。null/空は編集不可扱い。</param>
        /// <returns>正規化後の屋外フラグ。</returns>
        public static bool NormalizeOutdoorFlag(bool isOutdoor, string? modelTypeName)
            => CanEdit(modelTypeName) && isOutdoor;

        private static ComponentModel ParseModel(string modelTypeName)
        {
            // Hyphens are removed before trimming and uppercasing, so " sst-" matches SST, while
            // "S H V" does not match because inner spaces remain.
            return modelTypeName.Replace("-", string.Empty, StringComparison.Ordinal).Trim().ToUpperInvariant() switch
            {
                "EBD" => ComponentModel.EBD,
                "SST" => ComponentModel.SST,
                "SHV" => ComponentModel.SHV,
                _ => ComponentModel.Undefined
            };
        }
    }
}
