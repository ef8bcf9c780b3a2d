/*
 * Builds new Outlook calendar timelines for the factory registered in the plugin constructor,
 * passing the same type string for both type names and taking the display name from the timeline
 * type's default rather than from the timeline itself.
 */
using Finkit.ManicTime.Client.Main.Views;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public partial class OutlookCalendarPlugin
    {
        private static OutlookCalendarTimeline CreateTimeline(TimelineType timelineType, ITranslator translator)
        {
            return new OutlookCalendarTimeline(timelineType, "ManicTime/OutlookCalendar", "ManicTime/OutlookCalendar",
                                           timeline =>
                                                   {
                                                       return timeline.TimelineType.GetDefaultDisplayName();
                                                   });
        }
    }
}
