/*
 * Code-behind for the home view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace RenvoNex.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
