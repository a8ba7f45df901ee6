namespace ObteRo.ViewModel.SeismicCheck
{
	/// <summary>
	/// 描画モード（支持本数）UIの操作モード。
	/// </summary>
	internal enum SupportOperationMode
	{
		/// <summary>
		/// 自由配置。
		/// </summary>
		FreePlacement,

		/// <summary>
		/// 割付範囲調整モード。
		/// </summary>
		AdjustRange,

		/// <summary>
		/// 支持・振止ごと個別調整モード。
		/// </summary>
		Combination,

		/// <summary>
		/// 支持本数型変更モード。
		/// </summary>
		TypeChange,
		/// <summary>
		/// Vertical steel mode. Appending new modes after it keeps the existing numeric values.
		/// </summary>
		VerticalSteel,
	}
}
