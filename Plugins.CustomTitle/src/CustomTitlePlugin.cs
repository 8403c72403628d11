/*
 * Sets up the custom title plugin and keeps it configured. On construction it moves a local rules
 * file from the app data directory to the plugin's own rules path, writes default rules there if
 * no file exists, and subscribes to app settings. Migration runs before the default is written, so
 * a moved user file is already in place when the default writer checks. Settings changes set the
 * jump list retriever's enabled flag. Disposing ends the subscription and disposes the title
 * retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        private readonly CustomTitleRetreiver customTitleRetreiver;
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly IDisposable settingsSubscription;

        public CustomTitlePlugin(
            GlobalAppSettings appSettings,
            JumpListRecentFileRetriever jumpListRecentFileRetriever,
            CustomTitleRetreiver customTitleRetreiver)
        {
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            this.customTitleRetreiver = customTitleRetreiver;

            var snapshot = appSettings.GetSnapshot();

            MigrateLocalSettings(Path.Combine(snapshot.DataDir(), "LocalRules.json"), this.customTitleRetreiver.GetLocalRulesFilePath());

            settingsSubscription = appSettings.SafeSubscribe(UpdateSettings);
            UpdateSettingsHavePowerUser(this.customTitleRetreiver.GetLocalRulesFilePath());
            // Applies the startup snapshot once through the same handler that the subscription
            // calls on later updates.
            UpdateSettings(snapshot);
        }

        private void UpdateSettings(IGlobalAppSettingsSnapshot snapshot)
        {
            var isEnabled = snapshot.Get<bool?>("#LocalSettings/JumpListIntegration/IsEnabled");
            // A missing or null setting turns jump list integration off.
            jumpListRecentFileRetriever.SetIsEnabled(isEnabled ?? false);
        }

        /// <summary>
        /// If the source is missing, nothing happens. A source equal to the default rules is
        /// deleted. A source with no target is moved. If the target only holds the default rules,
        /// the source replaces it. If both files hold custom rules, both are left as they are.
        /// Errors are logged, not thrown, so the constructor still finishes.
        /// </summary>
        private void MigrateLocalSettings(string connectorLocalSettingsPath, string pluginLocalSettingsPath)
        {
            try
            {
                if (!File.Exists(connectorLocalSettingsPath))
                {
                    return;
                }

                var connectorLocalSettings = File.ReadAllText(connectorLocalSettingsPath);
                if (connectorLocalSettings == Resource.DefaultLocalRulesJson)
                {
                    File.Delete(connectorLocalSettingsPath);
                    return;
                }

                if (!File.Exists(pluginLocalSettingsPath))
                {
                    // Creates the target folder first, since File.Move throws when the destination
                    // directory does not exist.
                    EnsureDirectoryExists(pluginLocalSettingsPath);
                    File.Move(connectorLocalSettingsPath, pluginLocalSettingsPath);
                    return;
                }

                var pluginLocalSettings = File.ReadAllText(pluginLocalSettingsPath);
                if (pluginLocalSettings == Resource.DefaultLocalRulesJson)
                {
                    File.Delete(pluginLocalSettingsPath);
                    File.Move(connectorLocalSettingsPath, pluginLocalSettingsPath);
                }
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
        }

        /// <summary>
        /// Writes the default rules only when no file exists, so a user's edited or migrated file
        /// is never overwritten.
        /// </summary>
        private void UpdateSettingsHavePowerUser(string pluginLocalSettingsPath)
        {
            try
            {
                if (File.Exists(pluginLocalSettingsPath))
                {
                    return;
                }

                EnsureDirectoryExists(pluginLocalSettingsPath);
                File.WriteAllText(pluginLocalSettingsPath, Resource.DefaultLocalRulesJson);
                ApplicationLog.WriteInfo("Settings in {0} file will not appear in Customize page. This file was written automatically because 'HavePowerUser' key was added, overriding ManicTime defaults.", pluginLocalSettingsPath);
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
        }

        private static void EnsureDirectoryExists(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            // GetDirectoryName returns null for a root path, and creation is then skipped.
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        public void Dispose()
        {
            settingsSubscription.Dispose();
            customTitleRetreiver.Dispose();
        }
    }
}
