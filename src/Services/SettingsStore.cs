/*
 * Loads application settings from JSON when constructed, normalizes the stream quality, turns
 * unattended access off on first run and replaces a weak or empty unattended password, saving only
 * if one of these changed something.
 */
using System;
using System.IO;
using RenvoNex.Models;

namespace RenvoNex.Services;

public class SettingsStore
{
    public AppSettings Settings { get; set; }

    public SettingsStore()
    {
        // A first run is detected from the raw text: a missing file, an unreadable file or one
        // without the AllowUnattendedAccess key all count as first run.
        bool hadExistingFile = false;
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
                hadExistingFile = File.ReadAllText(AppPaths.SettingsFile).Contains(
                    nameof(AppSettings.AllowUnattendedAccess), StringComparison.Ordinal);
        }
        catch { }

        Settings = JsonStore.LoadOrDefault(AppPaths.SettingsFile, () => new AppSettings());
        Settings.Quality = StreamQualityOptions.Normalize(Settings.Quality);

        bool changed = false;

        // On first run, unattended access stays off until the user turns it on.
        if (!hadExistingFile)
        {
            Settings.AllowUnattendedAccess = false;
            changed = true;
        }

        if (PasswordGenerator.IsWeakOrEmpty(Settings.UnattendedPassword))
        {
            Settings.UnattendedPassword = PasswordGenerator.Generate(8);
            changed = true;
        }

        if (changed)
            Save();
    }

    public void Save() => JsonStore.Save(AppPaths.SettingsFile, Settings);

    /// <summary>
    /// Replaces the Settings object, so code holding the old one does not see the reloaded values;
    /// quality normalization and the password check are not repeated.
    /// </summary>
    public void Reload() => Settings = JsonStore.LoadOrDefault(AppPaths.SettingsFile, () => new AppSettings());
}
