/*
 * Runs the main window's page navigation and sends every connect request down one session-opening
 * path. The four page view models are created once and kept; navigating swaps which one is
 * CurrentPage and asks it to reload. Home, the address book and the sessions list each raise
 * ConnectRequested, and all three lead to OpenSession. OpenSession checks the target, records a
 * session and opens its window, then refreshes Home and Sessions so the new entry shows.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvoNex.Models;
using RenvoNex.Services;
using RenvoNex.Views.Dialogs;
using RenvoNex.Views.Session;

namespace RenvoNex.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private object _currentPage;

    [ObservableProperty]
    private string _selectedNav = "Home";

    public HomeViewModel Home { get; } = new();
    public AddressBookViewModel AddressBook { get; } = new();
    public SessionsViewModel Sessions { get; } = new();
    public SettingsViewModel Settings { get; } = new();

    public MainViewModel()
    {
        CurrentPage = Home;
        Home.ConnectRequested += (id, alias, password) => OpenSession(id, alias, password);
        // Only Home's event carries a password; these two handlers discard the third argument and
        // reuse whatever Home.RemotePassword currently holds.
        AddressBook.ConnectRequested += (id, alias, _) => OpenSession(id, alias, Home.RemotePassword);
        Sessions.ConnectRequested += (id, alias, _) => OpenSession(id, alias, Home.RemotePassword);
    }

    [RelayCommand]
    private void Navigate(string page)
    {
        SelectedNav = page;
        // An unknown page name shows Home, but SelectedNav keeps the unknown name and no page is
        // refreshed.
        CurrentPage = page switch
        {
            "Home" => Home,
            "AddressBook" => AddressBook,
            "Sessions" => Sessions,
            "Settings" => Settings,
            _ => Home
        };
        if (page == "Settings") Settings.RefreshFromStore();
        if (page == "Home") Home.Refresh();
        if (page == "Sessions") Sessions.Refresh();
        if (page == "AddressBook") AddressBook.Refresh();
    }

    [RelayCommand]
    private void SimulateIncoming()
    {
        NsDialog.Show(
            "When another PC connects to this Desk ID, an Accept dialog appears automatically.\n\nKeep this app running so the other PC can see your screen.",
            "NS Remote Desktop",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    public void OpenSession(string remoteId, string? alias = null, string? password = null)
    {
        var id = (remoteId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(id))
        {
            NsDialog.Show("Enter the other PC's Desk ID or IP address.", "NS Remote Desktop", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var digits = new string(id.Where(char.IsDigit).ToArray());
        // A dot, colon or any letter marks a host or IP; otherwise the input is a Desk ID, so "123
        // 456 789" keeps digits "123456789" and passes the six-digit minimum.
        var isLanAddress = id.Contains('.') || id.Any(char.IsLetter) || id.Contains(':');
        if (!isLanAddress && digits.Length < 6)
        {
            NsDialog.Show("Enter a valid Desk ID or IP (example: 192.168.1.25).", "NS Remote Desktop", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var peerId = isLanAddress ? id : digits;
        var name = alias;
        if (string.IsNullOrWhiteSpace(name))
        {
            name = AppServices.Instance.AddressBook.Contacts.FirstOrDefault(c => c.DeskId == digits || c.DeskId.Replace(" ", "") == digits)
                    ?.Alias
                   ?? (isLanAddress ? id : IdService.FormatDisplay(digits));
        }

        var entry = AppServices.Instance.Sessions.Start(peerId, name, incoming: false);
        // The window gets the trimmed input as typed, while the session record holds peerId, which
        // for a Desk ID is the digits only.
        var window = new SessionWindow(id, name, entry, password);
        window.Show();
        Home.Refresh();
        Sessions.Refresh();
    }
}
