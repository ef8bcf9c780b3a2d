/*
 * Prepares the plugin's rules file and keeps the jump-list retriever's enabled state in step with
 * the app's "IsEnabled" setting. The constructor applies the current settings snapshot, then moves
 * a customized rules file from the data directory to the retriever's local rules path, then writes
 * the default rules text there if no file exists yet, and finally subscribes to later setting
 * changes. File errors during migration or default writing are logged and swallowed, so plugin
 * construction still succeeds.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver customTitleRetreiver;
    private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
    private readonly IDisposable subscription;

    public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
    {
        this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        this.customTitleRetreiver = customTitleRetreiver;

        var snapshot = appSettings.GetSnapshot();
        // Applies the current snapshot right away instead of waiting for a change notification.
        AppSettingsChanged(snapshot);
        MigratePluginFile(Path.Combine(snapshot.DataDir(), Resource.DEFAULT_LOCAL_RULES_FILE_NAME), customTitleRetreiver.GetLocalRulesFilePath());
        WriteDefaultTitleRulesFile(customTitleRetreiver.GetLocalRulesFilePath());
        subscription = appSettings.SafeSubscribe(AppSettingsChanged);
    }

    private void AppSettingsChanged(IGlobalAppSettingsSnapshot appSettings)
    {
        // A missing or null setting counts as disabled.
        var isEnabled = appSettings.Get<bool?>("IsEnabled").GetValueOrDefault();
        jumpListRecentFileRetriever.SetIsEnabled(isEnabled);
    }

    private void MigratePluginFile(string oldFile, string newFile)
    {
        try
        {
            if (!File.Exists(oldFile))
            {
                return;
            }

            // An old file holding only the default text has nothing worth keeping, so it is
            // deleted rather than moved.
            if (File.ReadAllText(oldFile) == Resource.LocalizedText)
            {
                File.Delete(oldFile);
                return;
            }

            if (File.Exists(newFile))
            {
                // A new file that differs from the defaults holds the user's edits and wins; the
                // old file stays in place.
                if (File.ReadAllText(newFile) != Resource.LocalizedText)
                {
                    return;
                }

                // A new file holding only defaults is replaced by the customized old file.
                File.Delete(newFile);
            }
            else
            {
                // File.Move needs the destination directory to exist.
                WriteIfDirectoryNotExists(newFile);
            }

            File.Move(oldFile, newFile);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private void WriteDefaultTitleRulesFile(string newRulesFile)
    {
        try
        {
            // Any existing file, customized or just migrated, is never overwritten.
            if (File.Exists(newRulesFile))
            {
                return;
            }

            WriteIfDirectoryNotExists(newRulesFile);
            File.WriteAllText(newRulesFile, Resource.LocalizedText);
            ApplicationLog.WriteInfo("Migrated rules file to {0}", newRulesFile);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private static void WriteIfDirectoryNotExists(string path)
    {
        var directory = Path.GetDirectoryName(path);
        // GetDirectoryName returns null for a root path, which then needs no directory.
        if (directory != null && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    public void Dispose()
    {
        subscription.Dispose();
        customTitleRetreiver.Dispose();
    }
}
