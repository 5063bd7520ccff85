/*
 * Holds a calendar folder's name and id as plain mutable strings, with no validation.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarFolder
	{
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		public string Id
		{
			get
			{
				return this.id;
			}
			set
			{
				this.id = value;
			}
		}

		private string name;

		private string id;
	}
}
