/*
 * Selects between the Legacy and V2 behaviour of the fill route tool.
 */
namespace ObteRo.ViewModel
{
	public enum FillRouteToolMode
	{
		Legacy,
		V2
	}
}
