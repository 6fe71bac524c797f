/*
 * Code-behind for the address book view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace RenvoNex.Views;

public partial class AddressBookView : UserControl
{
    public AddressBookView()
    {
        InitializeComponent();
    }
}
