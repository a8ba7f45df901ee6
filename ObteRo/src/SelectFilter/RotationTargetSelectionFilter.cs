/*
 * Lets the user pick FamilyInstances that are not Type0, optionally of one built-in category, and
 * that have at least one connector, whether connected or not. Checks run in order and the first
 * failure rejects the pick; references are always allowed.
 */
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;

namespace ObteRo.SelectFilter
{
    /// <summary>
    /// 回転対象部材選択用の選択フィルタークラス
    /// 選択可能な要素をコネクタを持つ要素に制限（パラメーターチェックなし）
    /// </summary>
    internal sealed class RotationTargetSelectionFilter : ISelectionFilter
    {
        // BimDoctorクラスのインスタンス（コネクタ管理用）
        private BD _bd;

        // カテゴリフィルター（nullの場合はすべて許可）
        private BuiltInCategory? _restrictToCategory;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="bd">BimDoctorクラスのインスタンス</param>
        /// <param name="restrictToCategory">対象カテゴリ（省略時はすべて対象）</param>
        public RotationTargetSelectionFilter(BD bd, BuiltInCategory? restrictToCategory = null)
        {
            _bd = bd;
            // Null means any category; a value limits picks to that built-in category.
            _restrictToCategory = restrictToCategory;
        }

        /// <summary>
        /// 要素が選択可能かどうかを判定
        /// </summary>
        /// <param name="elem">判定対象の要素</param>
        /// <returns>選択を許可する場合はtrue</returns>
        public bool AllowElement(Element elem)
        {
            // Elements that are not FamilyInstances are rejected before the Type0 test runs.
            if (elem is not FamilyInstance fi || ObteRo.Infrastructure.StructuralComponent.ComponentTypeReader.GetComponentTypeFromFamilyInstance(fi) == ObteRo.Domain.StructuralComponent.ComponentType.Type0)
            {
                return false;
            }

            // The category id is compared as a long against the enum value cast to long.
            if (_restrictToCategory.HasValue && elem.Category.Id.Value != (long)_restrictToCategory.Value)
            {
                return false;
            }

            var connectorManager = _bd.BD_get_connectormanager(elem);
            // Counts every connector, not only unused or connected ones, so any element whose
            // connector manager holds one or more connectors qualifies.
            return connectorManager != null && connectorManager.Connectors.Size > 0;
        }

        /// <summary>
        /// 参照が選択可能かどうかを判定
        /// ※このフィルターでは参照選択は使用しないため、常にtrueを返す
        /// </summary>
        /// <param name="reference">判定対象の参照</param>
        /// <param name="position">選択位置</param>
        /// <returns>常にtrue</returns>
        public bool AllowReference(Reference reference, XYZ position)
        {
            return true;
        }
    }
}
