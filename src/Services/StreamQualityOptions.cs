/*
 * Lists the viewer-selectable quality modes and maps legacy names onto them, so Normalize only
 * ever returns an entry of All.
 */
namespace RenvoNex.Services;

/// <summary>Viewer-selectable quality modes.</summary>
public static class StreamQualityOptions
{
    public static string[] All { get; } =
    [
        "Automatic",
        "Original",
        "High",
        "Balanced",
        "Low",
        "Speed"
    ];

    public static string Normalize(string? quality)
    {
        var q = (quality ?? "Automatic").Trim();
        // Matching is case-sensitive, so "balanced" is not found in All and falls back to
        // "Automatic".
        return q switch
        {
            "Best" or "Ultra" => "Original",
            "Auto" => "Automatic",
            "Lowest" => "Speed",
            _ => All.Contains(q) ? q : "Automatic"
        };
    }
}
