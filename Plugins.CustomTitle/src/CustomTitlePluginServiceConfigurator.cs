/*
 * Builds one JumpListRecentFileRetriever and one CustomTitleRetreiver from the plugin's assembly
 * and content directories, and registers them as singletons so the plugin and the tracker share
 * the same instances.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator(PluginContext pluginContext) : ManicTime.IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
        var customTitleRetriever = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRecentFileRetriever);

        services.AddSingleton(customTitleRetriever);
        // Registers the existing instance under the interface, so resolving IDocumentRetreiver
        // does not create a second retriever.
        services.AddSingleton<IDocumentRetreiver>(customTitleRetriever);
        services.AddSingleton(jumpListRecentFileRetriever);
    }
}
