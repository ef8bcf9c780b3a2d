/*
 * Adds the plugin's services to the container: one shared day view loader and activity fetcher,
 * and a new wizard view model for each request.
 */
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
        services.AddTransient<Wizard.AddOutlookCalendarSourceTimelineViewModel>();
    }
}
