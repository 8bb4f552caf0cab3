/*
 * Lets Escape close the transaction drawer's detail, but only when no dialog is open and the
 * drawer has a selection; in every other case the key is left unhandled for other handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class ReturnsView : UserControl
{
    public ReturnsView() { InitializeComponent(); }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not ReturnsViewModel vm) return;
        // An open dialog takes precedence, so Escape leaves the drawer untouched while one is
        // showing.
        if (vm.ActiveDialog is not null) return;
        if (!vm.TransactionDrawer.HasSelection) return;

        vm.TransactionDrawer.CloseDetailCommand.Execute(null);
        e.Handled = true;
    }
}
