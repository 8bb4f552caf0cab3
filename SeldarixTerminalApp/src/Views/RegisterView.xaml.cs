/*
 * Connects the register screen's keyboard and focus behaviour to its RegisterViewModel. While the
 * control is loaded, it listens to PreviewKeyDown on the host window. Escape and Enter go to
 * whichever overlay the view model reports as open, checked in a fixed priority order. The
 * function keys run register commands only when no overlay is open. Property changes on the view
 * model return focus to the search box when an overlay closes. The view also supplies the
 * clear-cart confirmation dialog and moves focus between the search box and the result list with
 * Enter, Escape and the arrow keys.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class RegisterView : UserControl
{
    /// <summary>
    /// Window whose PreviewKeyDown carries the shortcuts. It is set on Loaded and cleared on
    /// Unloaded, so the handler is attached at most once per load.
    /// </summary>
    private Window? _shortcutHost;
    /// <summary>
    /// View model whose PropertyChanged is currently hooked. It is kept apart from DataContext so
    /// the handler is always removed from the same instance it was added to.
    /// </summary>
    private RegisterViewModel? _hookedVm;

    public RegisterView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Focus is taken again whenever the search box becomes visible, which Loaded alone would
        // not cover.
        SearchInput.IsVisibleChanged += OnSearchVisibleChanged;
        DataContextChanged += OnDataContextChanged;
    }

    private RegisterViewModel? Vm => DataContext as RegisterViewModel;

    /// <summary>
    /// Moves the overlay handler from the previous view model to the new one and gives the new one
    /// its clear-cart callback. A context that is not a RegisterViewModel leaves nothing hooked.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_hookedVm is not null)
            _hookedVm.PropertyChanged -= OnVmOverlayChanged;

        _hookedVm = e.NewValue as RegisterViewModel;
        if (_hookedVm is null)
            return;

        _hookedVm.PropertyChanged += OnVmOverlayChanged;
        HookClearCartConfirm();
    }

    private void OnUserMenuItemClick(object sender, RoutedEventArgs e)
    {
        UserMenuToggle.IsChecked = false;
    }

    /// <summary>
    /// Unloaded clears _hookedVm, but a later Loaded with the same DataContext raises no
    /// DataContextChanged. This re-hooks the current view model in that case.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        SearchInput.Focus();
        if (_hookedVm is null && Vm is not null)
        {
            _hookedVm = Vm;
            _hookedVm.PropertyChanged += OnVmOverlayChanged;
        }

        // Without this return, a second Loaded before an Unloaded would subscribe the window
        // handler twice.
        if (_shortcutHost is not null)
            return;

        // If the control is not inside a Window this is null, and shortcuts stay off until the
        // next load.
        _shortcutHost = Window.GetWindow(this);
        if (_shortcutHost is not null)
            _shortcutHost.PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnSearchVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Focus is queued at Input priority, so it runs after the visibility change has been
        // processed rather than inside it.
        if (e.NewValue is true)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, FocusSearch);
    }

    /// <summary>
    /// Releases both subscriptions, so the view keeps no handlers on a window or view model it has
    /// left.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_hookedVm is not null)
        {
            _hookedVm.PropertyChanged -= OnVmOverlayChanged;
            _hookedVm = null;
        }

        if (_shortcutHost is null)
            return;

        _shortcutHost.PreviewKeyDown -= OnPreviewKeyDown;
        _shortcutHost = null;
    }

    /// <summary>
    /// True only while the host window is active and keyboard focus lies within it.
    /// </summary>
    private bool ShortcutsAreLive()
    {
        // A hidden view turns shortcuts off even though the window handler is still attached.
        if (_shortcutHost is null || !IsVisible)
            return false;

        if (!_shortcutHost.IsActive)
            return false;

        // Focus inside an element hosted by another HwndSource, such as a popup or a separate
        // window, disables shortcuts. An element with no presentation source does not block them.
        if (Keyboard.FocusedElement is DependencyObject focused &&
            PresentationSource.FromDependencyObject(focused) is HwndSource source &&
            source.RootVisual != _shortcutHost)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns focus to search when one of the listed overlay flags becomes false. Every other
    /// property maps to true and is ignored. For example, HasPaymentPanel turning false queues
    /// FocusSearch, while HasPrinterPicker and HasCreateCustomer changes do nothing here.
    /// </summary>
    private void OnVmOverlayChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not RegisterViewModel vm)
            return;

        var overlayOpen = e.PropertyName switch
        {
            nameof(RegisterViewModel.HasPaymentPanel) => vm.HasPaymentPanel,
            nameof(RegisterViewModel.HasDiscountPicker) => vm.HasDiscountPicker,
            nameof(RegisterViewModel.HasCustomerPicker) => vm.HasCustomerPicker,
            nameof(RegisterViewModel.HasAdvancedAdd) => vm.HasAdvancedAdd,
            nameof(RegisterViewModel.HasPercentPrompt) => vm.HasPercentPrompt,
            nameof(RegisterViewModel.HasCompleteOrder) => vm.HasCompleteOrder,
            nameof(RegisterViewModel.HasTransactionHistory) => vm.HasTransactionHistory,
            _ => true,
        };

        if (overlayOpen)
            return;

        // The focus call is queued so it runs after the property change and the updates it
        // triggers have been handled.
        Dispatcher.BeginInvoke(FocusSearch);
    }

    private void HookClearCartConfirm()
    {
        if (Vm is null)
            return;

        // The callback gets the cart's item count and returns true only when Yes is chosen. No is
        // the default button. A count of 1 reads "1 item" and a count of 3 reads "3 items".
        Vm.ConfirmClearCart = itemCount =>
        {
            var scope = itemCount == 1 ? "1 item" : $"{itemCount} items";
            var result = MessageBox.Show(
                _shortcutHost ?? Window.GetWindow(this),
                $"Remove all {scope} from the cart?\n\nThis cannot be undone.",
                "Clear Cart",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            // Focus returns to search after the modal box closes, whichever answer was chosen.
            Dispatcher.BeginInvoke(FocusSearch);
            return result == MessageBoxResult.Yes;
        };
    }

    /// <summary>
    /// Sees keys at window level before the focused control does. The first open overlay in this
    /// order takes over, and its branch returns for every key, so function keys never reach the
    /// register while an overlay is open. A key that is not marked handled keeps routing normally.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!ShortcutsAreLive())
            return;

        if (Vm?.HasPrinterPicker == true)
        {
            if (e.Key == Key.Escape)
            {
                Vm.PrinterPicker?.SkipCommand.Execute(null);
                e.Handled = true;
            }

            return;
        }

        if (Vm?.HasTransactionHistory == true)
        {
            if (e.Key == Key.Escape)
            {
                // Escape first closes the detail of a selected transaction, and closes the whole
                // history only when nothing is selected.
                var history = Vm.TransactionHistory;
                if (history?.HasSelection == true)
                    history.CloseDetailCommand.Execute(null);
                else
                    history?.CloseCommand.Execute(null);

                e.Handled = true;
            }

            return;
        }

        if (Vm?.HasPercentPrompt == true)
        {
            if (e.Key == Key.Escape)
            {
                Vm.PercentPrompt?.CancelCommand.Execute(null);
                e.Handled = true;
            }

            return;
        }

        if (Vm?.HasCompleteOrder == true)
        {
            // When cancel cannot execute, Escape is left unhandled and falls through to the Enter
            // check.
            if (e.Key == Key.Escape && Vm.CompleteOrder?.CancelCommand.CanExecute(null) == true)
            {
                Vm.CompleteOrder.CancelCommand.Execute(null);
                e.Handled = true;
                return;
            }

            // Enter in a TextBox that accepts returns is left alone, so a newline can be typed
            // there instead of confirming the order.
            if (e.Key == Key.Enter && Keyboard.FocusedElement is not TextBox { AcceptsReturn: true } &&
                Vm.CompleteOrder?.ConfirmCommand.CanExecute(null) == true)
            {
                Vm.CompleteOrder.ConfirmCommand.Execute(null);
                e.Handled = true;
            }

            return;
        }

        if (Vm?.HasPaymentPanel == true)
        {
            // Escape cancels the payment without a CanExecute check, while Enter completes only
            // when the command allows it.
            if (e.Key == Key.Escape)
            {
                Vm.PaymentPanel?.CancelCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter && Vm.PaymentPanel?.CompleteCommand.CanExecute(null) == true)
            {
                Vm.PaymentPanel.CompleteCommand.Execute(null);
                e.Handled = true;
            }

            return;
        }

        if (Vm?.HasDiscountPicker == true)
        {
            if (e.Key == Key.Escape)
            {
                Vm.DiscountPicker?.DismissCommand.Execute(null);
                e.Handled = true;
            }

            return;
        }

        if (Vm?.HasCreateCustomer == true)
        {
            if (e.Key == Key.Escape)
            {
                Vm.CreateCustomer?.CancelCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter && Vm.CreateCustomer?.SaveCommand.CanExecute(null) == true)
            {
                Vm.CreateCustomer.SaveCommand.Execute(null);
                e.Handled = true;
            }

            return;
        }

        if (Vm?.HasCustomerPicker == true)
        {
            if (e.Key == Key.Escape)
            {
                Vm.CustomerPicker?.CancelCommand.Execute(null);
                e.Handled = true;
            }

            return;
        }

        if (Vm?.HasAdvancedAdd == true)
        {
            if (e.Key == Key.Escape)
            {
                Vm.AdvancedAdd?.CancelCommand.Execute(null);
                e.Handled = true;
            }

            return;
        }

        // Windows reports F10 as a system key, with e.Key set to Key.System and the real key in
        // SystemKey. Mapping it back lets the F10 case match.
        var key = e.Key == Key.System && e.SystemKey == Key.F10
            ? Key.F10
            : e.Key;

        // Each key is marked handled only when its command actually ran, so an unavailable
        // shortcut keeps routing.
        switch (key)
        {
            case Key.F2:
                FocusSearch();
                e.Handled = true;
                break;

            case Key.F4:
                if (Vm?.ClearCartCommand.CanExecute(null) == true)
                {
                    Vm.ClearCartCommand.Execute(null);
                    e.Handled = true;
                }

                break;

            case Key.F9:
                if (Vm?.OpenCustomerCommand.CanExecute(null) == true)
                {
                    Vm.OpenCustomerCommand.Execute(null);
                    e.Handled = true;
                }

                break;

            case Key.F10:
                if (Vm?.OpenDiscountCommand.CanExecute(null) == true)
                {
                    Vm.OpenDiscountCommand.Execute(null);
                    e.Handled = true;
                }

                break;

            case Key.F12:
                if (Vm?.CompleteSaleCommand.CanExecute(null) == true)
                {
                    Vm.CompleteSaleCommand.Execute(null);
                    e.Handled = true;
                }

                break;
        }
    }

    /// <summary>
    /// Scrolling is deferred to Background priority so it runs after the list has updated. The
    /// selection is read again because it may have changed or cleared by then.
    /// </summary>
    private void OnCartSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CartList.SelectedItem is null)
            return;

        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() =>
            {
                if (CartList.SelectedItem is { } item)
                    CartList.ScrollIntoView(item);
            }));
    }

    private void OnRemoveLineClick(object sender, RoutedEventArgs e)
    {
        // Focus is queued, so it moves to search after the click has finished processing instead
        // of staying on the button.
        Dispatcher.BeginInvoke(FocusSearch);
    }

    private void OnFocusSearchClick(object sender, RoutedEventArgs e)
    {
        FocusSearch();
    }

    /// <summary>
    /// Selecting all text makes the next typed query replace the previous one.
    /// </summary>
    private void FocusSearch()
    {
        SearchInput.Focus();
        SearchInput.SelectAll();
    }

    /// <summary>
    /// Enter adds the first result, Escape clears the search and Down moves into the result list.
    /// Other keys reach the text box unchanged.
    /// </summary>
    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Vm?.AddFirstResult();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            Vm?.ClearSearch();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Down)
        {
            FocusResults();
            e.Handled = true;
        }
    }

    private void OnResultsKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Shift+Enter opens the advanced-add overlay and leaves focus where it is. A null
                // selection is passed through as null.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    Vm?.OpenAdvancedAdd(ResultsList.SelectedItem as ProductRow);
                    e.Handled = true;
                    return;
                }

                Vm?.AddResult(ResultsList.SelectedItem as ProductRow);
                FocusSearch();
                e.Handled = true;
                break;

            case Key.Escape:
                Vm?.ClearSearch();
                FocusSearch();
                e.Handled = true;
                break;

            case Key.Up:
                // At the top row, or with no selection (index -1), Up returns to search; otherwise
                // the list moves up normally.
                if (ResultsList.SelectedIndex <= 0)
                {
                    FocusSearch();
                    e.Handled = true;
                }

                break;
        }
    }

    /// <summary>
    /// When focus moves between the search box and the result list, the old element loses focus
    /// before the new one gains it. Checking after the move avoids reporting a brief state where
    /// neither holds focus.
    /// </summary>
    private void OnSearchFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() =>
            {
                if (Vm is null)
                    return;

                Vm.IsSearchFocused = SearchInput.IsKeyboardFocusWithin ||
                                     ResultsList.IsKeyboardFocusWithin;
            }));
    }

    /// <summary>
    /// Does nothing for an empty list and selects the first row when none is selected. UpdateLayout
    /// after scrolling lets the row's container exist, so focusing it makes arrow keys move row by
    /// row. Without a container the list itself gets focus.
    /// </summary>
    private void FocusResults()
    {
        if (ResultsList.Items.Count == 0)
            return;

        if (ResultsList.SelectedIndex < 0)
            ResultsList.SelectedIndex = 0;

        ResultsList.ScrollIntoView(ResultsList.SelectedItem);
        ResultsList.UpdateLayout();

        if (ResultsList.ItemContainerGenerator.ContainerFromIndex(ResultsList.SelectedIndex)
            is ListBoxItem container)
        {
            container.Focus();
            return;
        }

        ResultsList.Focus();
    }

    private void OnResultDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not ListBox { SelectedItem: ProductRow row })
            return;

        Vm?.AddResult(row);
        // Focus stays put while the advanced-add overlay is open after the add; otherwise it
        // returns to search.
        if (Vm?.HasAdvancedAdd != true)
            FocusSearch();
    }
}
