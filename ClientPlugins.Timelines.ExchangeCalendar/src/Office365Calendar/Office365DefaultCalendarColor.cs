namespace ManicTime.Office365Calendar;

/// <summary>
/// The colour of a calendar that has none of its own: the grey (100, 100, 100) its group gets.
/// </summary>
public static class Office365DefaultCalendarColor
{
    public static int Get() => unchecked((int)0xFF646464);
}
