/*
 * Code-behind that turns Escape into closing the expenses drawer, but only when something is
 * selected and no dialog is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class ExpensesView : UserControl
{
    public ExpensesView()
    {
        InitializeComponent();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not ExpensesViewModel vm) return;
        // With a dialog open, Escape is left unhandled and the drawer stays open.
        if (vm.ActiveDialog != null) return;

        if (vm.HasSelection)
        {
            vm.CloseDrawerCommand.Execute(null);
            // Escape is marked handled only when it closed the drawer.
            e.Handled = true;
        }
    }
}
