#nullable enable

namespace ObteRo.Models.Routing.Stretch
{
    /// <summary>
    /// ストレッチ（パス再構築）処理で使用するパラメータの集約クラスです。
    /// 実装ノート:
    ///  - すべての距離関連パラメータは内部表現（フィート）で保持します（Revit APIと整合する単位）。
    /// </summary>
    internal class StretchParameters
    {
        /// <summary>
        /// The defaults are feet that equal whole millimetres at 304.8 mm per foot: 0.3937 ft = 120
        /// mm, 0.0984 ft = 30 mm, 0.00656 ft = 2 mm.
        /// </summary>
        public StretchParameters(double previewFocusTolFt = 0.39370078740157477,
            double dupCleanupTolFt = 0.09842519685039369,
            double deltaChangedTolFt = 0.006561679790026247,
            double colinearCosTol = 0.999
            ) {
            PreviewFocusTolFt = previewFocusTolFt;
            DupCleanupTolFt = dupCleanupTolFt;
            DeltaChangedTolFt = deltaChangedTolFt;
            // ColinearCosTol is a cosine, not a distance, so raising it toward 1 makes the
            // parallel test stricter.
            ColinearCosTol = colinearCosTol;
        }
        /// <summary>
        /// 「前ポイント／直近ポイントをフォーカスで選択しようとしているマウス座標」
        /// が同一１点とみなされる最大許容距離
        /// （単位：フィート）
        /// </summary>
        public double PreviewFocusTolFt { get; }

        /// <summary>
        /// 仮ルートが自ポイント（最終座標点）に重畳しているかの判定閾値
        /// または「同一点を指している」ことの判定閾値
        /// （単位：フィート）
        /// </summary>
        public double DupCleanupTolFt { get; }

        /// <summary>
        /// カーソル位置から前ルート座標へのオフセット量である delta が
        /// 新ルートと旧ルート間で「同一量である」とみなされるときの許容最大距離
        /// （単位：フィート）
        /// </summary>
        public double DeltaChangedTolFt { get; }

        /// <summary>
        /// 2 線分が「平行」とみなされる最小コサイン値
        /// 例：0.999 （= ほぼ 2.56° の差まで許容）
        /// </summary>
        public double ColinearCosTol { get; }
    }
}
