/*
 * Code-behind for the transaction history view; it only loads its XAML-defined UI.
 */
using System.Windows.Controls;

namespace Seldarix.Terminal.App.Views;

public partial class TransactionHistoryView : UserControl
{
    public TransactionHistoryView()
    {
        InitializeComponent();
    }
}
