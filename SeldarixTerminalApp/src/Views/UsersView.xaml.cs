/*
 * Code-behind for the users view; it only loads its XAML-defined UI.
 */
using System.Windows.Controls;

namespace Seldarix.Terminal.App.Views;

public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();
    }
}
