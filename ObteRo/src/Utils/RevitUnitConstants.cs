namespace ObteRo.Utils
{
	/// <summary>
	/// Revitフィート <-> SI単位変換定数
	/// Revit API はすべての長さ値をフィートで返すため、
	/// SI 単位への変換係数をここに集約する。
	/// </summary>
	public static class RevitUnitConstants
	{
		/// <summary>フィート → メートル変換係数（1ft = 0.3048m）。</summary>
		public const double FeetToMeter = 0.3048;

		/// <summary>フィート → ミリメートル変換係数（1ft = 304.8mm）。</summary>
		public const double FeetToMillimeter = 304.8; // 0.3048m * 1,000mm/m
	}
}
