/*
 * Keyboard and focus wiring for the dashboard. Ctrl+K jumps to the global search box, and that
 * box's focus opens and closes the search view model's dropdown. The arrow keys move its
 * selection, Enter opens the selected result and Escape closes the dropdown. Clicks on the avatar
 * menu or the nav flyout items close them through the dashboard view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
        // PreviewKeyDown tunnels down before child controls see the key, so Ctrl+K works wherever
        // focus sits inside the dashboard.
        PreviewKeyDown += (_, e) =>
        {
            // Ctrl+K focuses the global search box.
            if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
            {
                GlobalSearchInput.Focus();
                GlobalSearchInput.SelectAll();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// This is null unless the DataContext is a DashboardViewModel; each search handler then leaves
    /// state unchanged.
    /// </summary>
    private GlobalSearchViewModel? SearchVm =>
        (DataContext as DashboardViewModel)?.Search;

    private void GlobalSearch_GotFocus(object sender, RoutedEventArgs e)
    {
        if (SearchVm is { } vm) vm.IsOpen = true;
    }

    private void GlobalSearch_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (SearchVm is { } vm) vm.IsOpen = false;
    }

    private void GlobalSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (SearchVm is not { } vm) return;
        switch (e.Key)
        {
            case Key.Down:
                vm.Move(+1);
                e.Handled = true;
                break;
            case Key.Up:
                vm.Move(-1);
                e.Handled = true;
                break;
            case Key.Enter:
                vm.OpenSelected();
                e.Handled = true;
                // Clearing keyboard focus takes the user out of the search box once a result is
                // opened or the dropdown is closed.
                Keyboard.ClearFocus();
                break;
            case Key.Escape:
                vm.Close();
                e.Handled = true;
                Keyboard.ClearFocus();
                break;
        }
    }

    // Any action inside the avatar menu closes it.
    private void UserMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is DashboardViewModel dvm)
            dvm.UserMenuOpen = false;
    }

    /// <summary>
    /// Any button clicked inside a nav flyout closes the open flyout(s),
    /// mirroring the avatar menu.
    /// </summary>
    private void NavFlyoutItem_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is DashboardViewModel dvm)
            dvm.CloseNavFlyouts();
    }
}
