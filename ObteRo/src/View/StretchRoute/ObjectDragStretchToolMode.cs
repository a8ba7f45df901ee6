namespace ObteRo.View.StretchRoute
{
	/// <summary>
	/// ObjectDragStretchCommand の操作モードを列挙する。
	/// </summary>
	public enum ObjectDragStretchToolMode
	{
		/// <summary>
		/// 旧実装
		/// </summary>
		Legacy,

		/// <summary>
		/// HD_Chain を用いる実装
		/// </summary>
		HdChainV2,
	}
}
