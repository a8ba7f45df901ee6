/*
 * Holds split-route settings: whether to split once, and the length as text.
 */
namespace ObteRo.Models.Routing.Settings;

public sealed class SplitRouteSettings
{
    public bool IsSplitOnce { get; set; }

    public string SplitLengthText { get; set; } = string.Empty;
}
