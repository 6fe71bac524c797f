/*
 * Shows a filterable address-book list, rebuilding the displayed collection from the shared
 * address book service whenever the filter changes or a contact is added, edited or removed.
 * Commands open a modal contact dialog or a yes/no prompt, write changes through the service, then
 * call Refresh. Connect actions only raise ConnectRequested with the contact's desk id and alias,
 * always passing false for file-transfer-only.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvoNex.Models;
using RenvoNex.Services;
using RenvoNex.Views.Dialogs;
using System.Windows;

namespace RenvoNex.ViewModels;

/// <summary>ViewModel for the "Address book" tab in the main window.</summary>
public partial class AddressBookViewModel : ObservableObject
{
    public event Action<string, string, bool>? ConnectRequested; // desk, alias, fileTransferOnly

    public AddressBookViewModel()
    {
        // Reads the service at construction, so AppServices must be initialised before this view
        // model is created.
        Refresh();
    }

    [ObservableProperty]
    private ObservableCollection<Contact> _contacts = new();

    [ObservableProperty]
    private Contact? _selected;

    [ObservableProperty]
    private string _filter = string.Empty;

    /// <summary>
    /// Runs on every change to Filter, so each edit rebuilds the list.
    /// </summary>
    partial void OnFilterChanged(string value) => Refresh();

    public void Refresh()
    {
        var q = AppServices.Instance.AddressBook.Contacts.AsEnumerable();
        if (!string.IsNullOrWhiteSpace(Filter))
        {
            // Trimming lets " bob " still match an alias "Bobby"; the match is case-insensitive on
            // alias, desk id or group.
            var f = Filter.Trim();
            q = q.Where(c => c.Alias.Contains(f, StringComparison.OrdinalIgnoreCase)
                          || c.DeskId.Contains(f, StringComparison.OrdinalIgnoreCase)
                          || c.Group.Contains(f, StringComparison.OrdinalIgnoreCase));
        }
        // Descending on a bool puts favourites first, then each block sorts by alias.
        Contacts = new ObservableCollection<Contact>(q.OrderByDescending(c => c.IsFavorite)
                                                      .ThenBy(c => c.Alias));
    }

    [RelayCommand]
    private void Add()
    {
        var dlg = new ContactDialog(null) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() == true)
        {
            AppServices.Instance.AddressBook.Add(dlg.Contact);
            Refresh();
        }
    }

    [RelayCommand]
    private void Edit()
    {
        if (Selected == null) return;
        var dlg = new ContactDialog(Selected) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() == true)
        {
            // Fields are copied onto the stored instance because Update takes no contact and works
            // on what the service already holds.
            Selected.Alias = dlg.Contact.Alias;
            Selected.DeskId = dlg.Contact.DeskId;
            Selected.Group = dlg.Contact.Group;
            Selected.IsFavorite = dlg.Contact.IsFavorite;
            AppServices.Instance.AddressBook.Update();
            Refresh();
        }
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected == null) return;
        if (NsDialog.Show($"Remove \"{Selected.Alias}\" from address book?",
            "NS Remote Desktop", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            AppServices.Instance.AddressBook.Remove(Selected);
            // The removed contact is gone from the rebuilt list, so the selection is cleared.
            Selected = null;
            Refresh();
        }
    }

    [RelayCommand]
    private void Connect()
    {
        if (Selected == null) return;
        ConnectRequested?.Invoke(Selected.DeskId, Selected.Alias, false);
    }

    [RelayCommand]
    private void ConnectContact(Contact contact)
    {
        if (contact == null) return;
        ConnectRequested?.Invoke(contact.DeskId, contact.Alias, false);
    }
}
