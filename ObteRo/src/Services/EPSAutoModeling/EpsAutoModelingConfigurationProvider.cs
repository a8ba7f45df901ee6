/*
 * Loads the settings and the busduct cable specification from their JSON loaders on first request,
 * then serves the same instances for the lifetime of the provider.
 */
using System;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling
{
    internal sealed class EpsAutoModelingConfigurationProvider
    {
        private readonly Lazy<EPSAutoModelingSettingsModel> _settings;
        private readonly Lazy<EPSAutoModelingBusductCableSpecModel> _busductCableSpec;

        public EpsAutoModelingConfigurationProvider()
        {
            // Lazy defaults to thread-safe one-time creation, and because a factory is used, a
            // load that throws is cached and rethrown on later calls.
            _settings = new Lazy<EPSAutoModelingSettingsModel>(() =>
            {
                var loader = new EPSAutoModelingSettingsJsonLoader();
                return loader.Load();
            });

            _busductCableSpec = new Lazy<EPSAutoModelingBusductCableSpecModel>(() =>
            {
                var loader = new EPSAutoModelingBusductCableSpecJsonLoader();
                return loader.Load();
            });
        }

        public EPSAutoModelingSettingsModel GetSettings()
        {
            return _settings.Value;
        }

        public EPSAutoModelingBusductCableSpecModel GetBusductCableSpec()
        {
            return _busductCableSpec.Value;
        }
    }
}
