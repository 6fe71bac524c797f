using System.Security.Cryptography;

namespace RenvoNex.Services;

public static class PasswordGenerator
{
    /// <summary>
    /// Letters and digits without the look-alikes 0/O, 1/l/I, so a password read aloud is typed
    /// right.
    /// </summary>
    private const string Alphabet = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>The change-password dialog refuses anything shorter.</summary>
    public const int MinLength = 4;

    public static string Generate(int length) =>
        string.Create(length, 0, (span, _) =>
        {
            for (var i = 0; i < span.Length; i++)
                span[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        });

    public static bool IsWeakOrEmpty(string? password) =>
        string.IsNullOrWhiteSpace(password) || password.Trim().Length < MinLength;
}
