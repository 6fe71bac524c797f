using System.IO;
using System.Text.Json;

namespace RenvoNex.Services;

/// <summary>Loads and saves one value per JSON file.</summary>
public static class JsonStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// A missing, empty or unreadable file gives the fallback.
    /// </summary>
    public static T LoadOrDefault<T>(string path, Func<T> fallback)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? fallback();
        }
        catch { /* unreadable: fall back */ }
        return fallback();
    }

    public static void Save<T>(string path, T value) =>
        File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
}
