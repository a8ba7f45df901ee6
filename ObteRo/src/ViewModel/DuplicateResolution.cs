namespace ObteRo.ViewModel
{
	/// <summary>
	/// 重複時の解決方法を列挙する。
	/// </summary>
	public enum DuplicateResolution
	{
		/// <summary>
		/// 重複する値は上書きする。
		/// </summary>
		Overwrite,

		/// <summary>
		/// 重複する値に接尾辞を付加する。
		/// </summary>
		AddWithSuffix,

		/// <summary>
		/// 重複する値をスキップする。
		/// </summary>
		Skip,
	}
}
