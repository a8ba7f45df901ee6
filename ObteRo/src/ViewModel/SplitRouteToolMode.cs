namespace ObteRo.ViewModel
{
	/// <summary>
	/// SplitRouteTool 内部で利用する処理モード。
	/// </summary>
	public enum SplitRouteToolMode
	{
		/// <summary>
		/// Selects between the Legacy and V2 split route processing.
		/// </summary>
		Legacy,
		V2,
	}
}
