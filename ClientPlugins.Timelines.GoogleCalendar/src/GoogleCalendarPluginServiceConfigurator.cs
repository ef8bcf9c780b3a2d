/*
 * Adds the Google Calendar service, importer, fetcher and day-view loader to dependency injection
 * as singletons, and adds the wizard view model as transient.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext) : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // The service is built here from the plugin's content directory, so every consumer gets
        // this one instance.
        services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddTransient<Wizard.AddGoogleCalendarTimelineViewModel>();
    }
}
