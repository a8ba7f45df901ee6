using System;

namespace ObteRo.View.VoltageDropCalculation
{
	/// <summary>
	/// Position of a TR within a merged group. Single means not merged.
	/// </summary>
	public enum TrMergePosition
	{
		Single,     // 結合なし
		First,      // 先頭TR
		Middle,     // 中間TR
		Last        // 終端TR

	}
}
