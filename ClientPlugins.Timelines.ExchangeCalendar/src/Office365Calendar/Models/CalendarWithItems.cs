/*
 * Pairs a calendar with the items read from it.
 */
namespace ManicTime.Office365Calendar.Models;

public record CalendarWithItems(Office365Calendar Calendar, CalendarItem[] Items);
