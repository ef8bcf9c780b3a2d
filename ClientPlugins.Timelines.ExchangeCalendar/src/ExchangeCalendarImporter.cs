/*
 * Turns calendar events in a requested time range into activities, each assigned to a group. The
 * public GetEvents picks one of two sources. If the timeline holds both legacy property keys, it
 * reads items through the legacy Exchange web service. Otherwise it needs an access token and
 * loads the selected calendars and the mailbox time zone from the Office 365 service. Both fetches
 * widen the range by one day on each side, and the private overloads then drop timed items outside
 * the exact range. All-day events are kept only when their start equals the shifted range start,
 * and they then cover the whole range.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar {

	public static class ExchangeCalendarImporter {

		public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService ,Func<string, string> decryptPassword, TimeSpan dayStartShift) {
			// The legacy path is taken only when both keys are present; a timeline with just one
			// of them falls through to the access-token check.
			if (timeline.Properties.TryGetValue(ExchangeCalendarPlugin.oldServer, out object oldServer) && timeline.Properties.TryGetValue(ExchangeCalendarPlugin.oldEmail, out object oldEmail)) {
				var items = ExchangeCalendarService.GetCalendarItems((string)oldEmail, decryptPassword((string)oldServer), from.AddDays(-1), to.AddDays(1));

				return GetEvents(getNewActivity, getNewGroup, items.ToArray(), from, to, dayStartShift);
			}
			if (timeline.AccessToken == null) {
				throw new Exception("User not logged in Exchange calendar");
			}

			// The window is widened by one day on each side. Items outside the exact range are
			// removed later by GetTimes.
			var calendarsWithItemsTask = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync();

			// Result blocks until the asynchronous calls finish, so this method runs synchronously
			// for its caller.
			var calendarsWithItems = calendarsWithItemsTask.Result;
			var timezoneSetting = office365CalenderService.GetTimezoneSetting(timeline).Result;

			// When no calendars are selected, every item goes into the gray default group instead
			// of a group per calendar.
			return GetEvents(getNewActivity, getNewGroup, calendarsWithItems, from, to, dayStartShift, timezoneSetting, timeline.SelectedCalendars.IsNullOrEmpty());
		}

		private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup,
			CalendarWithItems[] calendarsWithItems,
			DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timezoneSetting, bool isDefaultGroup) {
			var activities = new List<Activity>();
			// TimeZoneInfo.FindSystemTimeZoneById throws if the mailbox time zone id is not known
			// on this machine.
			var fromTimezone = TimeZoneInfo.FindSystemTimeZoneById(timezoneSetting.TimeZone);

			foreach (var item in calendarsWithItems) {
				// A fresh group object is created for each calendar, and all of that calendar's
				// items share it.
				var group = isDefaultGroup ? DefaultGroup(getNewGroup()) : ExchangeCalendarGroup(getNewGroup(), item.Calendar.Name, item.Calendar.Color);
				var calendarItems = item.Items;

				for (var itemIndex = 0; itemIndex < calendarItems.Length; itemIndex++) {
					var calendarItem = calendarItems[itemIndex];
					if (calendarItem.IsAllDay) {
						// An all-day event is kept only if it starts exactly at the shifted range
						// start, so it shows only on its own day.
						if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime) {
							continue;
						}
					}

					// For a timed item, null means it falls outside the shifted range. For an
					// all-day item, the result is not used.
					var shiftedTimes = calendarItem.GetTimes(fromTimezone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
					if (!calendarItem.IsAllDay && shiftedTimes == null) {
						continue;
					}

					var activity = getNewActivity();

					activity.SourceId = calendarItem.Id;
					// With subject "Standup", location "Room 2" and categories A and B, the name
					// is "Standup | Room 2  (A, B)".
					activity.DisplayName = calendarItem.Subject + (string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? "" : $" | {calendarItem.Location.DisplayName} ") + (calendarItem.Categories!=null && calendarItem.Categories.Count > 0 ? $" ({string.Join(", ", calendarItem.Categories)})" : "");
					var title = calendarItem.Subject;

					activity.Group = group;
					activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(title);
					activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(title);

					// All-day events span the whole requested range and are marked inactive.
					if (calendarItem.IsAllDay) {
						activity.StartTime = from;
						activity.EndTime = to;
						activity.IsActive = false;
					}
					else {
						activity.StartTime = shiftedTimes.StartTime;
						activity.EndTime = shiftedTimes.EndTime;
					}

					activities.Add(activity);

				}
			}

			return activities.ToArray();
		}

		private static Group DefaultGroup(this Group group) {
			group.DisplayName = "Exchange calendar";
			group.DisplayKey = group.DisplayName;
			group.Color = ColorHelper.RgbValuesToColor(100, 100, 100);
			group.SourceId = "Exchange calendar";
			return group;
		}

		/// <summary>
		/// The calendar name is used as both the display key and the source id. A null color falls
		/// back to the same gray as the default group.
		/// </summary>
		private static Group ExchangeCalendarGroup(this Group group, string name, string color) {
			group.DisplayName = name;
			group.DisplayKey = group.DisplayName;
			group.Color = color != null ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(100, 100, 100);
			group.SourceId = name;
			return group;
		}


		/// <summary>
		/// Legacy overload: all items share one default-style group, and item times are converted
		/// with ToLocalTime before any comparison.
		/// </summary>
		private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] oldApiCalendarItems, DateTime from, DateTime to, TimeSpan dayStartShift) {
			var activities = new List<Activity>();
			var oldGroup = getNewGroup();

			oldGroup.DisplayName = "Exchange calendar";
			oldGroup.DisplayKey = oldGroup.DisplayName;
			oldGroup.SourceId = "Exchange calendar";
			oldGroup.Color = ColorHelper.RgbValuesToColor(100, 100, 100);

			for (var itemIndex = 0; itemIndex < oldApiCalendarItems.Length; itemIndex++) {
				var calendarItem = oldApiCalendarItems[itemIndex];
				if (calendarItem.IsAllDayEvent) {
					if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime()) {
						continue;
					}
				}
				// Timed events of the widened window that lie outside the range are skipped, as on
				// the hosted calendar path.
				else if (calendarItem.Start.ToLocalTime() >= to || calendarItem.End.ToLocalTime() <= from) {
					continue;
				}

				var activity = getNewActivity();

				activity.SourceId = calendarItem.ItemId.Id;
				activity.DisplayName = calendarItem.Subject
					+ (string.IsNullOrEmpty(calendarItem.Location) ? "" : $" | {calendarItem.Location} ")
					+ (calendarItem.Categories == null || calendarItem.Categories.Length == 0 ? "" : $" ({string.Join(", ", calendarItem.Categories)})");

				var title = calendarItem.Subject;

				activity.Group = oldGroup;
				activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(title);
				activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(title);

				if (calendarItem.IsAllDayEvent) {
					activity.StartTime = from;
					activity.EndTime = to;
					activity.IsActive = false;
				}
				else {
					// Times are clamped to the range. For example, an event from 9:00 to 11:00 in
					// a range starting at 10:00 gets start time 10:00.
					activity.StartTime = from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime();
					activity.EndTime = to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime();
				}

				activities.Add(activity);
			}
			return activities.ToArray();
		}

	}

}
