/*
 * Pairs two calls. One pushes the edited table data into Revit elements and models, given the
 * loads the user deleted. The other returns a list of load models.
 */
using ObteRo.Models.VoltageDropCalculation;
using System.Collections.Generic;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// セグメント定義のリストの設定、ステップ３で作成した入力データをPB、PJ、TR、負荷モデルに反映させ、
    /// 負荷の元・先端子形状をTrNameを元に再構築するサービスのインターフェース。
    /// </summary>
    public interface IModelApplyService
    {
        /// <summary>
        /// 両テーブルの内容をRevit要素およびモデルへ反映する。
        /// </summary>
        /// <param name="deletedLoads">削除された負荷リスト（反映時に削除フラグが立っているPBを物理削除する）</param>
        void ApplyModel(List<LoadModel> deletedLoads);

        List<LoadModel> GetUpdatedLoads();
    }
}
