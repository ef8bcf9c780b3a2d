/*
 * Code-behind for the wizard view that adds an Outlook calendar source timeline; its only logic
 * loads the markup-defined components in the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddOutlookCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
