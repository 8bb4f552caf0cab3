/*
 * Loads the transactions view and uses Enter to close an open transaction detail; Enter is not
 * handled while a printer picker or dialog is showing.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class TransactionsView : UserControl
{
    public TransactionsView()
    {
        InitializeComponent();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not TransactionsViewModel vm) return;
        // Returning early leaves e.Handled false, so Enter still reaches the picker or dialog.
        if (vm.HasPrinterPicker || vm.ActiveDialog != null) return;

        if (vm.HasSelection)
        {
            vm.CloseDetailCommand.Execute(null);
            e.Handled = true;
        }
    }
}
