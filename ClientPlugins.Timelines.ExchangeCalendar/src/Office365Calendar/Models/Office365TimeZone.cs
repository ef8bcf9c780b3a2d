/*
 * Holds the mailbox time zone name that the mailboxSettings reply carries.
 */
namespace ManicTime.Office365Calendar.Models;

public class Office365TimeZone
{
    public string TimeZone { get; set; }
}
