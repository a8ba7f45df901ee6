/*
 * Names the two places, top or bottom, where a TR label can sit.
 */
namespace ObteRo.Models.VoltageDropCalculation
{
	public enum TrLabelPosition
	{
		Top,
		Bottom
	}
}
