/*
 * Decides which elements the user may pick when connecting. A pick must be a cable tray fitting
 * that is not Type0 and still has a free non-PB connector; it can also be limited to one type name
 * and to parts compatible with a reference element. AllowElement runs the checks in order, rejects
 * at the first failure, and leaves the connector manager lookup for last. The reference element's
 * classification is built once in the constructor and compared with a fresh classification of each
 * candidate. References are never filtered.
 */
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.StructuralComponent;

namespace ObteRo.SelectFilter
{
    /// <summary>
    /// 接続用の選択フィルタークラス
    /// コネクタを持つFamilyInstanceで、具体的なタイプ名に一致する要素を選択可能にする
    /// </summary>
    internal sealed class ConnectSelectionFilter : ISelectionFilter
    {
        // BimDoctorクラスのインスタンス（コネクタ管理用）
        private BD _bd;

        // 必須のタイプ名（null = 制限なし、指定時は完全一致必須）
        private string? _typeName;

        /// <summary>
        /// Ids that can never be picked; an empty array when none are given, so the Contains check
        /// needs no null test.
        /// </summary>
        private readonly ICollection<ElementId> _excludedElementIds;
        /// <summary>
        /// Null means no compatibility check; set only when a reference element is passed.
        /// </summary>
        private readonly ComponentClassificationValueObject? _referenceClassification;
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="bd">BimDoctorクラスのインスタンス</param>
        /// <param name="requiredTypeName">選択を許可する必須タイプ名（省略時=制限なし）</param>
        public ConnectSelectionFilter(
            BD bd,
            string? requiredTypeName = null,
            ICollection<ElementId>? excludedElementIds = null,
            Element? compatibilityReferenceElement = null)
        {
            _bd = bd;
            _typeName = requiredTypeName;
            _excludedElementIds = excludedElementIds ?? Array.Empty<ElementId>();
            _referenceClassification = compatibilityReferenceElement is null
                ? null
                : BuildClassification(compatibilityReferenceElement);
        }

        /// <summary>
        /// 要素が選択可能かどうかを判定
        /// </summary>
        /// <param name="elem">判定対象の要素</param>
        /// <returns>選択を許可する場合はtrue</returns>
        public bool AllowElement(Element elem)
        {
            // Excluded ids win over every other rule.
            if (_excludedElementIds.Contains(elem.Id))
            {
                return false;
            }

            // カテゴリがOST_CableTrayFittingでない場合は選択不可
            if (elem.Category == null || elem.Category.Id.Value != (long)BuiltInCategory.OST_CableTrayFitting)
            {
                return false;
            }
            // 部材タイプ0の場合は選択不可（例：EPF詳細部材）
            if (elem is FamilyInstance && GetComponentType(elem) == ComponentType.Type0)
            {
                // Only FamilyInstances are tested here; other elements reach the type-name check,
                // which rejects them only when a type name is set.
                return false;
            }

            // 必須タイプ名が指定されている場合はタイプ名が一致する必要がある
            if (_typeName != null)
            {
                // The symbol name must equal the required name exactly, with case counted.
                if (elem is not FamilyInstance fi || fi.Symbol.Name != _typeName)
                {
                    return false;
                }
            }

            // A candidate that is not a FamilyInstance is classified as Undefined in model, shape
            // and type before the pair is compared.
            if (_referenceClassification != null &&
                !ComponentConnectionCompatibilityDomainService.IsCompatiblePair(
                    _referenceClassification,
                    BuildClassification(elem)))
            {
                return false;
            }

            // コネクタマネージャがない場合は選択不可
            var connectorManager = _bd.BD_get_connectormanager(elem);
            if (connectorManager == null)
            {
                return false;
            }

            // 未接続のコネクタがあるかチェック
            bool hasUnused = connectorManager.UnusedConnectors
                .Cast<Connector>()
                .Any(connector => connector.Description != "PB");  // PBコネクタは配線用なので除外

            // A fitting whose only unused connectors are PB is rejected, as is one with no unused
            // connectors at all.
            return hasUnused;
        }

        /// <summary>
        /// 参照が選択可能かどうかを判定
        /// ※接続フィルターでは参照選択は使用しないため、常にtrueを返す
        /// </summary>
        /// <param name="reference">判定対象の参照</param>
        /// <param name="position">選択位置</param>
        /// <returns>常にtrue</returns>
        public bool AllowReference(Reference reference, XYZ position)
        {
            return true;
        }

        /// <summary>
        /// Combines the model, shape and type read from the element; each falls back to Undefined
        /// for anything other than a FamilyInstance.
        /// </summary>
        private static ComponentClassificationValueObject BuildClassification(Element element)
        {
            return new ComponentClassificationValueObject(
                GetComponentModel(element),
                GetComponentShape(element),
                GetComponentType(element));
        }

        private static ComponentModel GetComponentModel(Element element)
        {
            return element is FamilyInstance familyInstance
                ? ComponentModelReader.GetComponentModelFromFamilyInstance(familyInstance)
                : ComponentModel.Undefined;
        }

        private static ComponentShape GetComponentShape(Element element)
        {
            return element is FamilyInstance familyInstance
                ? ComponentShapeReader.GetComponentShapeFromFamilyInstance(familyInstance)
                : ComponentShape.Undefined;
        }

        private static ComponentType GetComponentType(Element element)
        {
            return element is FamilyInstance familyInstance
                ? ComponentTypeReader.GetComponentTypeFromFamilyInstance(familyInstance)
                : ComponentType.Undefined;
        }
    }
}
