namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
	/// <summary>
	/// すべてのバスのサイズを最適化するサービスのインターフェース。
	/// </summary>
	public interface IBusSizeOptimizationService
	{
		/// <summary>
		/// すべてのバスのサイズを最適化する
		/// </summary>
		/// <param name="busSizeOptimizationData">同システムのバスのサイズ決定に必要なデータを保持するインスタンス。</param>
		void OptimizeBusSize(Models.VoltageDropCalculation.BusSizeOptimizationData busSizeOptimizationData);
	}
}
