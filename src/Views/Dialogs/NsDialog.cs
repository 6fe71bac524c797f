using System.Windows;

namespace RenvoNex.Views.Dialogs;

/// <summary>The program's message box, owned by the main window when there is one.</summary>
public static class NsDialog
{
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon)
    {
        var owner = Application.Current?.MainWindow;
        return owner is { IsVisible: true }
            ? MessageBox.Show(owner, text, caption, buttons, icon)
            : MessageBox.Show(text, caption, buttons, icon);
    }
}
