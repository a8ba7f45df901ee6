/*
 * Supplies the current route length settings through one parameterless Get call.
 */
using ObteRo.Models.Routing.Settings;

namespace ObteRo.Services.Routing.Settings
{
    public interface IRouteLengthSettingsProvider
    {
        RouteLengthSettings Get();
    }
}
