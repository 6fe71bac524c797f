/*
 * Edits a contact's alias, desk ID, group and favorite flag. It works on a fresh Contact, either
 * new or copied field by field from the one passed in. Save validates, normalises and writes the
 * inputs into that Contact before closing with DialogResult true. The passed-in object is not
 * modified here, so the caller decides whether to apply the returned Contact.
 */
using System.Linq;
using System.Windows;
using RenvoNex.Models;

namespace RenvoNex.Views.Dialogs;

public partial class ContactDialog : Window
{
    public Contact Contact { get; private set; }

    public ContactDialog(Contact? existing = null)
    {
        InitializeComponent();

        // Copying into a new instance means a cancelled dialog leaves the existing contact's
        // fields untouched; Id and LastConnected are carried over even though the form does not
        // show them.
        Contact = existing == null
            ? new Contact()
            : new Contact
            {
                Id           = existing.Id,
                Alias        = existing.Alias,
                DeskId       = existing.DeskId,
                Group        = existing.Group,
                IsFavorite   = existing.IsFavorite,
                LastConnected = existing.LastConnected
            };

        TitleText.Text     = existing == null ? "Add contact" : "Edit contact";
        AliasBox.Text      = Contact.Alias;
        DeskIdBox.Text     = Contact.DeskId;
        GroupBox.Text      = Contact.Group;
        FavoriteBox.IsChecked = Contact.IsFavorite;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The desk ID only needs to contain one digit; "12-34" passes and is reduced to "1234"
        // below, while "abc" is refused.
        if (string.IsNullOrWhiteSpace(AliasBox.Text) || !DeskIdBox.Text.Any(char.IsDigit))
        {
            NsDialog.Show("Alias and Desk ID are required.",
                          "NS Remote Desktop", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Contact.Alias      = AliasBox.Text.Trim();
        // Only digits are kept, so spaces or dashes typed in the ID are removed; input with no
        // digits at all was refused above.
        Contact.DeskId     = new string(DeskIdBox.Text.Where(char.IsDigit).ToArray());
        // A blank group falls back to "Favorites" rather than staying empty.
        Contact.Group      = string.IsNullOrWhiteSpace(GroupBox.Text) ? "Favorites" : GroupBox.Text.Trim();
        // IsChecked is a nullable bool, so an indeterminate (null) state counts as not favorite.
        Contact.IsFavorite = FavoriteBox.IsChecked == true;

        DialogResult = true;
        Close();
    }
}
