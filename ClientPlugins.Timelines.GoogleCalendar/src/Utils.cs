/*
 * Gives the plug-in assembly's version as text, or null when it has none.
 */
namespace ManicTime.GoogleCalendar;

public static class Utils
{
    public static string AssemblyVersion => typeof(Utils).Assembly.GetName().Version?.ToString();
}
