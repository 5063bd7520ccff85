/*
 * Code-behind whose constructor only loads the view's XAML-defined layout through
 * InitializeComponent.
 */
using Finkit.ManicTime.Client.Main.Views;
using System.Windows;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            InitializeComponent();
        }
    }
}
