/*
 * Calendar timeline whose settings are all stored in the base Properties dictionary, each under
 * its own property name. Setters write that key, and getters read it back through
 * GetPropertyValueOrDefault. The settings hold display color, token data and calendar selection.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{
    public int Color
    {
        get => GetPropertyValueOrDefault<int>(nameof(Color));
        set => Properties[nameof(Color)] = value;
    }

    public string AccessToken
    {
        get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
        set => Properties[nameof(AccessToken)] = value;
    }

    public int[] SerializedTokenCache
    {
        get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
        set => Properties[nameof(SerializedTokenCache)] = value;
    }

    /// <summary>
    /// Kept as a string, so callers must parse it into a time themselves.
    /// </summary>
    public string ValidUntilUtc
    {
        get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
        set => Properties[nameof(ValidUntilUtc)] = value;
    }

    public string SerializedTokenCacheFormat
    {
        get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
        set => Properties[nameof(SerializedTokenCacheFormat)] = value;
    }

    public string ExchangeCalendarId
    {
        get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
        set => Properties[nameof(ExchangeCalendarId)] = value;
    }

    /// <summary>
    /// Array of calendar identifiers stored whole under one key; writing replaces the previous
    /// selection entirely.
    /// </summary>
    public string[] SelectedCalendars
    {
        get => GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars));
        set => Properties[nameof(SelectedCalendars)] = value;
    }

    /// <summary>
    /// All four arguments go to the base Timeline unchanged; this type adds only its property
    /// accessors.
    /// </summary>
    public ExchangeCalendarTimeline(
        TimelineType timelineType,
        string typeName,
        string genericTypeName,
        Func<Timeline, string> getDefaultDisplayName
    ) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) {}
}
