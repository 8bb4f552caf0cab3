using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class FormPagePickerView : UserControl
{
    public FormPagePickerView()
    {
        InitializeComponent();
    }

    // Focus PRINT on open so Enter defaults to the intended primary action.
    private void OnLoaded(object sender, RoutedEventArgs e)
        => PrintButton.Focus();

    // Page digits still flow through the global shortcut host (they bubble up
    // from here). Print is accepted from anywhere in this surface — including
    // the focused toggle — because a picker mistake reprints a document.
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not FormPagePickerViewModel vm) return;
        switch (e.Key)
        {
            case Key.Enter:
                // When Print is disabled, Enter is left unhandled so it can reach other handlers.
                if (!vm.PrintCommand.CanExecute(null)) return;
                // Marked handled before executing so the focused toggle does not also act on
                // Enter.
                e.Handled = true;
                vm.PrintCommand.Execute(null);
                break;
            case Key.Escape:
                e.Handled = true;
                vm.CancelCommand.Execute(null);
                break;
        }
    }
}
