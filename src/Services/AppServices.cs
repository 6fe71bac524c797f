/*
 * Holds one process-wide set of service objects and a contact list saved as JSON. The singleton
 * builds the id, settings, address book and session stores first, then hands the id and settings
 * to the runtime. The address book loads its saved list, or three seeded contacts when nothing can
 * be loaded, and every add, remove or update writes the whole list back.
 */
using System.Collections.ObjectModel;
using RenvoNex.Models;
using RenvoNex.Services;

namespace RenvoNex.Services;

public sealed class AppServices {
    public static AppServices Instance { get; } = new();

    public IdService Id { get; } = new();
    public SettingsStore Settings { get; } = new();
    public AddressBookStore AddressBook { get; } = new();
    public SessionHistoryStore Sessions { get; } = new();
    public RemoteDesktopRuntime Runtime { get; }

    private AppServices() {
        // Field initializers run before this body, so Id and Settings already exist when the
        // runtime receives them.
        Runtime = new RemoteDesktopRuntime(Id, Settings);
    }

    /// <summary>
    /// A bound port above zero wins; otherwise the configured ListenPort is returned, so BoundPort
    /// 0 with ListenPort 5000 gives 5000.
    /// </summary>
    public int HostBoundPortOrSettings() {
        return Runtime.Host.BoundPort > 0 ? Runtime.Host.BoundPort : Settings.Settings.ListenPort;
    }
}

public class AddressBookStore {
    public ObservableCollection<Contact> Contacts { get; }

    public AddressBookStore() {
        var contacts = JsonStore.LoadOrDefault(
            AppPaths.AddressBookFile,
            () => new List<Contact> {
                new() { DeskId = "123456789", Alias = "Office PC", Group = "Favorites", IsFavorite = true },
                new() { DeskId = "987654321", Alias = "Home Laptop", Group = "Favorites", IsFavorite = true },
                new() { DeskId = "555123456", Alias = "Support Desk", Group = "Work", IsFavorite = false }
            });
        Contacts = new ObservableCollection<Contact>(contacts);
    }

    public void Save() => JsonStore.Save(AppPaths.AddressBookFile, Contacts.ToList());

    public void Add(Contact contact) {
        Contacts.Add(contact);
        Save();
    }

    public void Remove(Contact contact) {
        Contacts.Remove(contact);
        Save();
    }

    /// <summary>
    /// Only saves, so a caller that edits a Contact in place must call this for the change to
    /// persist.
    /// </summary>
    public void Update() => Save();
}
