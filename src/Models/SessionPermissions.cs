namespace RenvoNex.Models;

/// <summary>
/// What the viewer of an incoming session may do, fixed when the session is accepted.
/// </summary>
public class SessionPermissions
{
    public string Profile { get; set; } = "Full Access";
    public bool Control { get; set; }
    public bool Clipboard { get; set; }
    public bool Files { get; set; }
    public bool Audio { get; set; }
    /// <summary>Local input on this PC is locked during the session (BlockRemoteInput).</summary>
    public bool Lock { get; set; }
    /// <summary>This PC's screen is covered during the session (BlankHostScreen).</summary>
    public bool Privacy { get; set; }
}
