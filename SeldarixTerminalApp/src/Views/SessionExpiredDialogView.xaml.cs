/*
 * Drives a PIN-or-password prompt: on load it focuses the box matching the view model's mode,
 * copies each box's text into the view model on every change, and runs the continue command when
 * Enter is pressed. PasswordBox text is pushed by hand from these handlers rather than through
 * bindings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class SessionExpiredDialogView : UserControl
{
    public SessionExpiredDialogView() { InitializeComponent(); }

    /// <summary>
    /// Null while DataContext is unset or of another type, so each handler checks it first.
    /// </summary>
    private SessionExpiredDialogViewModel? Vm => DataContext as SessionExpiredDialogViewModel;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Focus the right box as soon as we appear, depending on which mode
        // we're in.
        if (Vm is null) return;
        (Vm.IsPinSession ? PinInput : PasswordInput).Focus();
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is not null) Vm.Password = ((PasswordBox)sender).Password;
    }

    private void OnPinChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is not null) Vm.Pin = ((PasswordBox)sender).Password;
    }

    private void OnSecretKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // The == true comparison treats a null Vm as false, so Enter does nothing then.
        if (Vm?.ContinueCommand.CanExecute(null) == true)
            Vm.ContinueCommand.Execute(null);
    }
}
