/*
 * Registers the plugin's services for dependency injection: a new wizard view model is created on
 * each request, while the credential, authentication, API, calendar, fetcher and loader services
 * each have one shared instance.
 */
using Finkit.ManicTime.Common;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddTransient<Wizard.AddExchangeCalendarSourceTimelineViewModel>();
        // One instance, so the authentication class and every other consumer read and update the
        // same credential state.
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
    }
}
