using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class GoodsReceiptFormView : UserControl
{
    public GoodsReceiptFormView()
    {
        InitializeComponent();
    }

    // The result list is an in-flow inline panel, so keyboard navigation must
    // not scroll the form; the highlighted result is brought into view instead.
    // The search box reopens its results on regaining focus, and both inputs
    // close their results when focus moves away.
    private void SearchInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not GoodsReceiptFormViewModel vm) return;

        switch (e.Key)
        {
            case Key.Down:
                // Arrow keys are always consumed, even with no results, so the caret never moves
                // or scrolls the form.
                vm.MoveSelection(1);
                ScrollHighlightIntoView(vm);
                e.Handled = true;
                break;

            case Key.Up:
                vm.MoveSelection(-1);
                ScrollHighlightIntoView(vm);
                e.Handled = true;
                break;

            case Key.Enter:
                // With the results closed, Enter and Escape pass through to the form and any
                // global shortcuts.
                if (vm.ShowResults)
                {
                    vm.CommitHighlighted();
                    e.Handled = true;
                }
                break;

            case Key.Escape:
                if (vm.ShowResults)
                {
                    vm.CancelSearch();
                    e.Handled = true;
                }
                break;
        }
    }

    private void SearchInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Leaving the search box hides its results, and regaining focus reopens them below.
        if (DataContext is GoodsReceiptFormViewModel vm) vm.CloseSearchResults();
    }

    private void SearchInput_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (DataContext is GoodsReceiptFormViewModel vm) vm.ReopenSearchResults();
    }

    // SearchFocusTrigger bumps once the form has loaded and whenever a dialog closes; the search box
    // takes focus again then, after pending layout.
    private void SearchInput_FocusTriggered(object sender, System.Windows.Data.DataTransferEventArgs e)
    {
        if (sender is TextBox box)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => box.Focus()));
    }

    private void SupplierInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter only closes the supplier list when it is open; otherwise it reaches the form as
        // usual.
        if (e.Key == Key.Enter && DataContext is GoodsReceiptFormViewModel vm
            && vm.ShowSupplierResults)
        {
            vm.CloseSupplierResults();
            e.Handled = true;
        }
    }

    private void SupplierInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (DataContext is GoodsReceiptFormViewModel vm) vm.CloseSupplierResults();
    }

    private void ScrollHighlightIntoView(GoodsReceiptFormViewModel vm)
    {
        // With nothing highlighted there is nothing to scroll to.
        if (vm.SelectedResult is null) return;
        // The container can be null when the item has not been generated yet, for example under
        // virtualization; scrolling is then skipped.
        if (ResultsList.ItemContainerGenerator.ContainerFromItem(vm.SelectedResult) is FrameworkElement container)
            container.BringIntoView();
    }
}
