using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

using Microsoft.Extensions.DependencyInjection;

namespace Plugins.BluebeamRevu
{
    /// <summary>
    /// Service configuration for the Bluebeam Revu plugin.
    /// Registers the document retriever that extracts document names from Bluebeam's .cutl cache.
    /// </summary>
    public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Registered as a singleton so the per-version caches in the retriever survive between
            // calls instead of re-reading the file each time.
            services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
        }
    }
}
