using ObteRo.Models.VoltageDropCalculation;
using System.Collections.Generic;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
	/// <summary>
	/// 負荷定義を取得するサービスのインターフェース
	/// </summary>
	public interface ILoadDefinitionProvider
	{
		/// <summary>
		/// 負荷定義を取得する
		/// </summary>
		/// <returns>負荷定義のリスト</returns>
		List<LoadModel> GetLoadDefinitions();

        /// <summary>
        /// ルーム名と需要率のバリデーションエラーを表示する。
        /// </summary>
        void ShowLoadValidationErrors();

        /// <summary>
        /// ルーム名のバリデーション処理
        /// </summary>
        void ValidateRoomName();

        /// <summary>
        /// 需要率のバリデーション処理
        /// </summary>
        void ValidateDemandFactor();

        /// <summary>
        /// 接続ローカル属性を持つプラグジョイナを、BFSで到達可能な元負荷へ再割り当てする。
        /// </summary>
        void ReassignTerminalPartsToLoads();

		/// <summary>
		/// ユーザーが手動入力で行末に追加した行を想定した空の LoadModel を生成する。
		/// 負荷算出方法はサービス内の定数を採用する。
		/// </summary>
		/// <returns>電流・負荷容量が算出済みの空の LoadModel</returns>
		LoadModel CreateEmptyLoadModel();

		/// <summary>
		/// 負荷リストを直接置き換える
		/// </summary>
		/// <param name="newLoads">新しい負荷リスト</param>
		void SetLoadDefinitions(List<LoadModel> newLoads);

		/// <summary>
		/// 現在の負荷リスト内の全負荷の電流値と負荷容量値を再計算する
		/// </summary>
		void RecalculateAllLoadCurrents();
	}
}
