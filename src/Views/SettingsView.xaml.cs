/*
 * Code-behind for the settings view; its only logic opens the website link outside the app.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace RenvoNex.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private void Website_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with its default handler instead of
            // treating it as a program to run.
            Process.Start(new ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true,
            });
        }
        catch
        {
            // ignore if the browser cannot be opened
        }

        // Marked handled so the hyperlink does not try its own navigation, even when the launch
        // failed.
        e.Handled = true;
    }
}
