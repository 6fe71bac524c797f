/*
 * Code-behind for the window that asks the local user whether to let an incoming viewer connect.
 * It shows the viewer's alias, or its ID when the alias is blank, and a permission profile
 * preselected from settings. Accept and Reject close the window by setting DialogResult, and the
 * caller reads SelectedProfile afterwards.
 */
using System.Windows;
using RenvoNex.Services;

namespace RenvoNex.Views.Dialogs;

public partial class IncomingConnectionDialog : Window
{
    private static readonly string[] Profiles = ["Full Access", "View Only", "Custom"];

    /// <summary>
    /// Falls back to Full Access when nothing is selected.
    /// </summary>
    public string SelectedProfile => ProfileBox.SelectedItem as string ?? "Full Access";

    public IncomingConnectionDialog(string displayId, string alias)
    {
        InitializeComponent();
        AliasText.Text = string.IsNullOrWhiteSpace(alias) ? displayId : alias;
        IdText.Text = "Desk ID " + displayId;
        ProfileBox.ItemsSource = Profiles;
        // The PermissionProfile setting is the default choice.
        ProfileBox.SelectedItem = Profiles.Contains(AppServices.Instance.Settings.Settings.PermissionProfile)
            ? AppServices.Instance.Settings.Settings.PermissionProfile
            : "Full Access";
    }

    private void Accept_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Reject_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
