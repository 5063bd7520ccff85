using System.Resources;

namespace Plugins.CustomTitle
{
	/// <summary>
	/// The part's resources (Resource.resx).
	/// </summary>
	internal static class Resource
	{
		private static readonly ResourceManager ResourceManager = new ResourceManager(typeof(Resource).FullName, typeof(Resource).Assembly);

		/// <summary>
		/// The default content of the local rules file.
		/// </summary>
		public static string LocalizedString => ResourceManager.GetString(nameof(LocalizedString));
	}
}
