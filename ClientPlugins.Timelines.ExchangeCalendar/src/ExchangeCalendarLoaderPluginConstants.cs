/*
 * Holds the type name shared by the Exchange calendar source type and timeline type.
 */
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.ExchangeCalendar {

	public class ExchangeCalendarLoaderPluginConstants {

		public const string SourceTypeName = "ManicTime/ExchangeCalendar";
		public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
	}
}
