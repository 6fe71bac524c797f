using CommunityToolkit.Mvvm.ComponentModel;

namespace RenvoNex.Models;

/// <summary>
/// One row of the recent desks on Home: the sessions with one Desk ID, newest first. The presence
/// poll changes IsOnline and IsOffline after the row is built, so both notify.
/// </summary>
public partial class RecentDeskItem : ObservableObject
{
    public string DeskId { get; set; } = string.Empty;
    public string DisplayId { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    public DateTime LastAt { get; set; }
    public List<SessionHistoryEntry> History { get; set; } = new();

    [ObservableProperty] private bool isOnline;
    [ObservableProperty] private bool isOffline;
}
