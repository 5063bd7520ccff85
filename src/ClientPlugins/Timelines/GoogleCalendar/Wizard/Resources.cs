/*
 * Typed access to the wizard's strings: a ResourceManager named after this class looks each one up
 * by property name on every read, using the current UI culture.
 */
using System.Resources;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	/// <summary>
	/// The wizard's texts (Resources.resx).
	/// </summary>
	internal static class Resources
	{
		private static readonly ResourceManager ResourceManager = new ResourceManager(typeof(Resources).FullName, typeof(Resources).Assembly);

		public static string PluginName => ResourceManager.GetString(nameof(PluginName));

		public static string ErrorNoCalendarIsChecked => ResourceManager.GetString(nameof(ErrorNoCalendarIsChecked));
	}
}
