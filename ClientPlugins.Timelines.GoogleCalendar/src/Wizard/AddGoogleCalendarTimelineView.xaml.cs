/*
 * Code-behind for the wizard view that adds a Google Calendar timeline; its constructor only loads
 * the XAML.
 */
using Finkit.ManicTime.Client.Main.Views;
using Button = System.Windows.Controls.Button;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public partial class AddGoogleCalendarTimelineView : ViewControl
{
    public AddGoogleCalendarTimelineView()
    {
        this.InitializeComponent();
    }
}
