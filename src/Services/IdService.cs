/*
 * Loads the desk ID from the ID file, or creates and saves a new one when the file is missing or
 * blank, and formats IDs as three groups of three digits.
 */
using System.IO;

namespace RenvoNex.Services;

/// <summary>Public ID (9 digits, shown as XXX XXX XXX).</summary>
public class IdService
{
    public string DeskId { get; private set; }

    public IdService()
    {
        AppPaths.Ensure();
        if (File.Exists(AppPaths.IdFile))
        {
            DeskId = File.ReadAllText(AppPaths.IdFile).Trim();
            if (!string.IsNullOrWhiteSpace(DeskId)) return;
        }

        DeskId = GenerateDeskId();
        File.WriteAllText(AppPaths.IdFile, DeskId);
    }

    public static string FormatDisplay(string id)
    {
        var digits = new string(id.Where(char.IsDigit).ToArray());
        // Fewer than nine digits returns the input unchanged; digits past the ninth are dropped,
        // so 123456789 shows as 123 456 789.
        if (digits.Length < 9) return id;
        return $"{digits[..3]} {digits[3..6]} {digits[6..Math.Min(9, digits.Length)]}";
    }

    private static string GenerateDeskId()
    {
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(4);
        // The modulo and offset map any 32-bit value into 100000000..999999999, so the ID always
        // has nine digits.
        var n = BitConverter.ToUInt32(bytes, 0) % 900_000_000 + 100_000_000;
        return n.ToString();
    }

    public string DisplayId => FormatDisplay(DeskId);
}
