namespace ObteRo.ViewModel
{
	/// <summary>
	/// ルート形状モードです。
	/// </summary>
	public enum RouteMode
	{
		/// <summary>
		/// Route shape defined by a guide line.
		/// </summary>
		GuideLine,
		Surface,
		Straight
	}
}
