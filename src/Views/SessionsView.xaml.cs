/*
 * Code-behind for the sessions view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace RenvoNex.Views;

public partial class SessionsView : UserControl
{
    public SessionsView()
    {
        InitializeComponent();
    }
}
