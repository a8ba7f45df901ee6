/*
 * Lets the user pick only FamilyInstances that are not Type0 and have at least one connected
 * connector, for cutting wiring; references are always allowed.
 */
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;

namespace ObteRo.SelectFilter
{
    /// <summary>
    /// 配線切断用の選択フィルタークラス
    /// コネクタを持つFamilyInstanceで、接続済みの要素のみ選択可能にする
    /// </summary>
    internal sealed class DisconnectSelectionFilter : ISelectionFilter
    {
        // BimDoctorクラスのインスタンス（コネクタ管理用）
        private BD _bd;
        /// <summary>
        /// The instance passed in is kept for connector manager lookups in AllowElement.
        /// </summary>
        public DisconnectSelectionFilter(BD bd)
        {
            _bd = bd;
        }
        public bool AllowElement(Element elem)
        {
            // FamilyInstanceでない場合は選択不可
            if (elem is not FamilyInstance fi)
                return false;

            // 部材タイプ0の場合は選択不可（例：EPF詳細部材）
            if (ObteRo.Infrastructure.StructuralComponent.ComponentTypeReader.GetComponentTypeFromFamilyInstance(fi) == ObteRo.Domain.StructuralComponent.ComponentType.Type0)
            {
                return false;
            }

            // コネクタマネージャがある場合
            var connectorManager = _bd.BD_get_connectormanager(elem);
            // Any connected connector qualifies, including PB ones, unlike ConnectSelectionFilter,
            // which ignores PB.
            if (connectorManager != null)
            {
                // 接続済みのコネクタがあるかチェック
                return connectorManager.Connectors
                                     .Cast<Connector>()
                                     .Any(connector => connector.IsConnected);
            }
            // No connector manager means nothing to disconnect, so the element is rejected.
            return false;
        }
        public bool AllowReference(Reference reference, XYZ position)
        {
            // 参照選択では制限なし（すべて許可）
            return true;
        }
    }
}
