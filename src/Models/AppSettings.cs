namespace RenvoNex.Models;

/// <summary>
/// Persisted application preferences.
/// </summary>
public class AppSettings
{
    // ---- Identity / startup ------------------------------------------------
    public bool StartWithWindows { get; set; }                       // auto-run on boot
    public bool MinimizeToTray { get; set; }                         // minimize to system tray
    public bool CloseToTray { get; set; }                            // X button hides to tray

    public string Language { get; set; } = "English";                // selected language

    // ---- Unattended access + permission profiles ---------------------------
    public string Alias { get; set; } = Environment.MachineName;     // friendly host name
    /// <summary>
    /// Kept as plain text; an empty value means no unattended password is set.
    /// </summary>
    public string UnattendedPassword { get; set; } = string.Empty;   // optional unattended password
    public string PermissionProfile { get; set; } = "Full Access";   // profile applied by default
    public bool AllowClipboard { get; set; } = true;
    public bool AllowFileTransfer { get; set; } = true;
    public bool AllowAudio { get; set; } = true;
    public bool AllowInputControl { get; set; } = true;
    /// <summary>
    /// Stored as a single string; how the IDs are separated is decided by whatever reads it.
    /// </summary>
    public string Blacklist { get; set; } = string.Empty;            // blocked IDs

    // ---- Connection quality ------------------------------------------------
    public string Quality { get; set; } = "Automatic";               // Automatic | Original | High | Balanced | Low | Speed
    /// <summary>
    /// Passed to SessionStreamController, which treats 0 as 30; for Original and High any value
    /// above 0 is clamped to 5–60.
    /// </summary>
    public int FrameRate { get; set; } = 30;                         // remote cap 5–60; 0 = automatic
    /// <summary>
    /// Used by the controller to judge frames and throttle sending; 0 turns both off.
    /// </summary>
    public int BandwidthLimitKbps { get; set; }                      // 0 = unlimited
    public string ViewMode { get; set; } = "Best fit";               // Best fit | Original size | Stretched

    // ---- Audio -------------------------------------------------------------
    public bool ReceiveAudio { get; set; } = true;                   // hear the remote PC (master switch)
    public bool TransmitAudio { get; set; }                          // send my audio to remote (requires permission)
    public string AudioQuality { get; set; } = "Medium";             // Low | Medium | High

    // ---- Incoming connections ----------------------------------------------
    public string ConnectionMode { get; set; } = "Automatic";        // Automatic | Direct IP | Relay | Peer-to-peer
    /// <summary>
    /// The TCP port that UpnpPortMapper opens on the router, and any manual port forward must match
    /// it.
    /// </summary>
    public int ListenPort { get; set; } = 7070;
    public bool ShowIncomingOverlay { get; set; } = true;
    /// <summary>
    /// Together with AllowUnattendedAccess this decides whether a session needs a manual accept.
    /// </summary>
    public bool RequireAccept { get; set; } = true;
    public bool AllowUnattendedAccess { get; set; }

    // ---- Recording ---------------------------------------------------------
    public bool AutoRecord { get; set; }                             // record every incoming session
    /// <summary>
    /// Worked out from the current user's Videos folder when the settings object is created.
    /// </summary>
    public string RecordingPath { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "NS Remote Desktop");
    public string RecordingFormat { get; set; } = "MP4";             // MP4 | WMV

    // ---- Screen behavior while being controlled ----------------------------
    public bool ShowRemoteCursor { get; set; }                       // whether the controlling user's cursor is drawn
    public bool BlankHostScreen { get; set; }                        // black the local screen during a session
    public bool BlockRemoteInput { get; set; }                       // lock local input during a session
}
