/*
 * Keeps the list of past sessions in memory, loaded from a JSON file and sorted newest first, and
 * writes the whole list back after every Start, End and Remove. Sessions is an
 * ObservableCollection, so bound views follow additions and removals.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using RenvoNex.Models;

namespace RenvoNex.Services;

public class SessionHistoryStore
{
    public ObservableCollection<SessionHistoryEntry> Sessions { get; }

    public SessionHistoryStore()
    {
        var loaded = JsonStore.LoadOrDefault(AppPaths.SessionsFile, () => new System.Collections.Generic.List<SessionHistoryEntry>());
        Sessions = new ObservableCollection<SessionHistoryEntry>(loaded.OrderByDescending(s => s.StartedAt));
    }

    public void Save() => JsonStore.Save(AppPaths.SessionsFile, Sessions.ToList());

    public SessionHistoryEntry Start(string remoteId, string alias, bool incoming)
    {
        var entry = new SessionHistoryEntry
        {
            RemoteDeskId = remoteId,
            Alias = string.IsNullOrWhiteSpace(alias) ? remoteId : alias,
            StartedAt = DateTime.Now,
            WasIncoming = incoming,
        };
        // Inserting at the front keeps the newest-first order used at load.
        Sessions.Insert(0, entry);
        Save();
        return entry;
    }

    public void End(SessionHistoryEntry entry)
    {
        // The entry is the same object held in Sessions, so saving the list persists its end time.
        entry.EndedAt = DateTime.Now;
        Save();
    }

    public void Remove(SessionHistoryEntry entry)
    {
        Sessions.Remove(entry);
        Save();
    }
}
