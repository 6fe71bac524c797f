/*
 * Holds the three display mode names as a shared array.
 */
namespace RenvoNex.Views.Session;

public static class SessionViewModes
{
    public static string[] All { get; } =
    {
        "Original",
        "Best fit",
        "Stretch",
    };
}
