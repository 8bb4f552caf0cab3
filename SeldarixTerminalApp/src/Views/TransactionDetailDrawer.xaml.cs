/*
 * Code-behind for the transaction detail drawer; it only loads the XAML-defined UI.
 */
using System.Windows.Controls;

namespace Seldarix.Terminal.App.Views;

public partial class TransactionDetailDrawer : UserControl
{
    public TransactionDetailDrawer()
    {
        InitializeComponent();
    }
}
