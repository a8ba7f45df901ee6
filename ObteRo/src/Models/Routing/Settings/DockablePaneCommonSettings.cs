/*
 * Shared dockable-pane setting; route allocation is on by default.
 */
namespace ObteRo.Models.Routing.Settings
{
    public sealed class DockablePaneCommonSettings
    {
        public bool IsRouteAllocationEnabled { get; set; } = true;
    }
}
