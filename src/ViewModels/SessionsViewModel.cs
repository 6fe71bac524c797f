/*
 * Splits the shared session store into active and ended lists and lets the user reconnect to or
 * delete entries. Refresh rebuilds both collections from the store, so each change to the store is
 * followed by a Refresh to keep the lists current.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvoNex.Models;
using RenvoNex.Services;

namespace RenvoNex.ViewModels;

public partial class SessionsViewModel : ObservableObject
{
    public event Action<string, string, bool>? ConnectRequested;

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<SessionHistoryEntry> _active = new();

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<SessionHistoryEntry> _history = new();

    public SessionsViewModel()
    {
        Refresh();
    }

    public void Refresh()
    {
        var all = AppServices.Instance.Sessions.Sessions;
        // Each refresh replaces the collections rather than editing them; an entry with no EndedAt
        // counts as still running.
        Active = new System.Collections.ObjectModel.ObservableCollection<SessionHistoryEntry>(all.Where(s => s.EndedAt == null));
        History = new System.Collections.ObjectModel.ObservableCollection<SessionHistoryEntry>(all.Where(s => s.EndedAt != null));
    }

    [RelayCommand]
    private void Reconnect(SessionHistoryEntry? entry)
    {
        if (entry == null) return;
        ConnectRequested?.Invoke(entry.RemoteDeskId, entry.Alias, false);
    }

    [RelayCommand]
    private void Remove(SessionHistoryEntry? entry)
    {
        if (entry == null) return;
        AppServices.Instance.Sessions.Remove(entry);
        Refresh();
    }

    [RelayCommand]
    private void ClearHistory()
    {
        // Copying History first lets entries be removed from the store during the loop; only ended
        // sessions are cleared, and active ones stay.
        foreach (var s in History.ToList())
            AppServices.Instance.Sessions.Remove(s);
        Refresh();
    }
}
