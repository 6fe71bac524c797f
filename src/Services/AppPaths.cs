using System.IO;

namespace RenvoNex.Services;

/// <summary>Files kept in the per-user data folder (ApplicationData\NS Remote Desktop).</summary>
public static class AppPaths
{
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NS Remote Desktop");

    public static string IdFile => Path.Combine(DataFolder, "desk-id.txt");
    public static string SettingsFile => Path.Combine(DataFolder, "settings.json");
    public static string AddressBookFile => Path.Combine(DataFolder, "addressbook.json");
    public static string SessionsFile => Path.Combine(DataFolder, "sessions.json");

    public static void Ensure() => Directory.CreateDirectory(DataFolder);
}
