/*
 * Lets the user type or generate a password and only accepts it when both boxes match and meet
 * PasswordGenerator.MinLength. On success Save stores the trimmed value in NewPassword and closes
 * with DialogResult true.
 */
using System.Windows;

namespace RenvoNex.Views.Dialogs;

public partial class ChangePasswordDialog : Window
{
    public string NewPassword { get; private set; } = string.Empty;

    public ChangePasswordDialog(string current)
    {
        InitializeComponent();
        // Both boxes start with the current password, so pressing Save without edits passes the
        // match check and returns the same value.
        PasswordBox.Password = current;
        ConfirmBox.Password  = current;
    }

    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        // Both boxes get the generated value, so Save will pass the match check without retyping.
        var p = Services.PasswordGenerator.Generate(8);
        PasswordBox.Password = p;
        ConfirmBox.Password  = p;
        ErrorText.Text       = "New unique password generated — click Save.";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(PasswordBox.Password) || PasswordBox.Password.Length < Services.PasswordGenerator.MinLength)
        {
            ErrorText.Text = "Password must be at least 4 characters.";
            return;
        }
        if (PasswordBox.Password != ConfirmBox.Password)
        {
            ErrorText.Text = "Passwords do not match.";
            return;
        }

        NewPassword  = PasswordBox.Password.Trim();
        DialogResult = true;
        Close();
    }
}
