using System.Text.Json.Serialization;

namespace RenvoNex.Models;

/// <summary>
/// One session, outgoing or incoming. EndedAt stays null while the session is active.
/// </summary>
public class SessionHistoryEntry
{
    public string RemoteDeskId { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public bool WasIncoming { get; set; }

    /// <summary>
    /// For example "1 hr 2 min" or "45 sec"; "Active" while the session has no end.
    /// </summary>
    [JsonIgnore]
    public string DurationText => EndedAt is { } ended
        ? Services.TransferProgress.FormatEta(ended - StartedAt)
        : "Active";
}
