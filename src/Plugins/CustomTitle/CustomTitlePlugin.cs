using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
	[Plugin]
	public class CustomTitlePlugin : IDisposable
	{
		private readonly CustomTitleRetreiver _customTitleRetreiver;
		private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
		private readonly IDisposable _appSettingsObserver;

		public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
		{
			_customTitleRetreiver = customTitleRetreiver;
			_jumpListRecentFileRetriever = jumpListRecentFileRetriever;

			// Get current settings
			var settings = appSettings.GetSnapshot();

			// Handle old yml
			// Old local rules file
			var oldLocalRulesFilePath = Path.Combine(settings.DataDir(), "Titelfilalyzer\\localRules.yml");
			var newLocalRulesFilePath = _customTitleRetreiver.GetLocalRulesFilePath();
			TryMoveLocalRulesFile(oldLocalRulesFilePath, newLocalRulesFilePath);

			// Create the local rules file if it is missing
			EnsureLocalRulesFile(newLocalRulesFilePath);

			// Set the jump list
			UpdateJumpListSetting(settings);

			// Observe for changes in defaults
			_appSettingsObserver = appSettings.SafeSubscribe(UpdateJumpListSetting);
		}

		/// <summary>
		/// Updates the jump list setting.
		/// </summary>
		private void UpdateJumpListSetting(IGlobalAppSettingsSnapshot settings)
		{
			// Try to set the isEnabled setting for the jump list file index retreiver, set it to false if null
			var isEnabledSetting = settings.Get<bool?>(SettingNames.Interop_JumpListIndexEnabled);
			_jumpListRecentFileRetriever.SetIsEnabled(isEnabledSetting ?? false);
		}

		/// <summary>
		/// Tries to move the local rules file from an older old location. 
		/// </summary>
		private void TryMoveLocalRulesFile(string oldLocalRulesFilePath, string newLocalRulesFilePath)
		{
			try
			{
				// IF the old local rules file exists
				if (File.Exists(oldLocalRulesFilePath))
				{
					// And it is not default...
					if (File.ReadAllText(oldLocalRulesFilePath) != Resource.LocalizedString)
					{
						// And there is no new local rules file
						if (!File.Exists(newLocalRulesFilePath))
						{
							// Create the new directory
							CreateDirectoryIfNeeded(Path.GetDirectoryName(newLocalRulesFilePath));

							// Move the old file to the new one
							File.Move(oldLocalRulesFilePath, newLocalRulesFilePath);
						}
						// Or there IS a new local rules file...
						else
						{
							// And the new one is default...
							if (File.ReadAllText(newLocalRulesFilePath) == Resource.LocalizedString)
							{
								// Delete the new one
								File.Delete(newLocalRulesFilePath);

								// Move the old local rules file to the new location
								File.Move(oldLocalRulesFilePath, newLocalRulesFilePath);
							}
						}
					}
					// Or it is default, so it is not needed anymore
					else
					{
						File.Delete(oldLocalRulesFilePath);
					}
				}
			}
			catch (Exception ex)
			{
				// Log 
				ApplicationLog.WriteError(ex);
			}
		}

		/// <summary>
		/// Creates the local rules file with the default rules if it does not exist.
		/// </summary>
		private void EnsureLocalRulesFile(string newLocalRulesFilePath)
		{
			try
			{
				// If there is no local rules yet
				if (!File.Exists(newLocalRulesFilePath))
				{
					// Create the new directory
					CreateDirectoryIfNeeded(Path.GetDirectoryName(newLocalRulesFilePath));

					// Write the default rules
					File.WriteAllText(newLocalRulesFilePath, Resource.LocalizedString);

					ApplicationLog.WriteInfo("Created local rules file {0}", newLocalRulesFilePath);
				}
			}
			catch (Exception ex)
			{
				// Log 
				ApplicationLog.WriteError(ex);
			}
		}

		/// <summary>
		/// Creates a directory but only if required.
		/// </summary>
		private static void CreateDirectoryIfNeeded(string folderPath)
		{
			if (folderPath != null)
			{
				if (!Directory.Exists(folderPath))
				{
					Directory.CreateDirectory(folderPath);
				}
			}
		}

		public void Dispose()
		{
			_appSettingsObserver.Dispose();
			_customTitleRetreiver.Dispose();
		}
	}
}
