/*
 * Defines a timeline type with two settings, GroupColor and CalendarsToShow. Both are kept in the
 * inherited Properties collection, keyed by each property's own name. The getters read them back
 * through GetPropertyValueOrDefault, and the constructor only forwards its arguments to the base
 * Timeline.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get { return GetPropertyValueOrDefault<int>(nameof(GroupColor)); }
            // The setter writes under the same nameof key the getter reads, so renaming the
            // property also changes the stored key.
            set { Properties[nameof(GroupColor)] = value; }
        }

        public string[] CalendarsToShow
        {
            get { return GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow)); }
            set { Properties[nameof(CalendarsToShow)] = value; }
        }

        public GoogleCalendarTimeline(
            TimelineType timelineType,
            string typeName,
            string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
