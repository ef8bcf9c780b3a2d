/*
 * Graph calendar model, whose JSON names hexColor and isDefaultCalendar map onto Color and
 * IsDefault.
 */
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

public class Office365Calendar
{
    public string Id { get; set; }

    public string Name { get; set; }

    [JsonPropertyName("hexColor")]
    public string Color { get; set; }

    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }
}
