using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null until a LoginViewModel is set as DataContext, so every handler checks it before use.
    /// </summary>
    private LoginViewModel? Vm => DataContext as LoginViewModel;

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // WHY: PasswordBox.Password is not a bindable property, so the VM is kept
        // in sync manually. SecureString would require a custom attached behavior
        // for a single password field — not worth the complexity here.
        if (Vm is { } vm) vm.Password = ((PasswordBox)sender).Password;
    }

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // CanExecute is checked first so Enter on an incomplete form does nothing.
        if (Vm is { } vm && vm.LoginCommand.CanExecute(null)) vm.LoginCommand.Execute(null);
    }

    private void OnPinChanged(object sender, RoutedEventArgs e)
    {
        // Same PasswordBox-doesn't-bind rule as the password field; the PIN is
        // cleared in OnPinKeyDown after each login attempt so it never lingers.
        if (Vm is { } vm) vm.Pin = ((PasswordBox)sender).Password;
    }

    private void OnPinKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Both the masked and the revealed PIN fields are cleared, but only after an attempt the
        // command accepted.
        if (Vm is { } vm && vm.PinLoginCommand.CanExecute(null))
        {
            vm.PinLoginCommand.Execute(null);
            // Clearing the PasswordBox raises OnPinChanged, which empties the view model PIN too.
            PinInput.Clear();
            PinReveal.Clear();
        }
    }

    private void OnPinRevealToggled(object sender, RoutedEventArgs e)
        => ApplyReveal(PinRevealToggle, PinInput, PinReveal, () => Vm?.Pin);

    private void OnPasswordRevealToggled(object sender, RoutedEventArgs e)
        => ApplyReveal(PasswordRevealToggle, PasswordInput, PasswordReveal, () => Vm?.Password);

    // Shared show/hide for the two transient reveal props. The PasswordBox keeps
    // the value when shown, and the ViewModel is re-synced whenever we mask again,
    // so toggling never loses or desyncs what was typed.
    private static void ApplyReveal(System.Windows.Controls.Primitives.ToggleButton toggle,
        PasswordBox masked, TextBox plain, Func<string?> current)
    {
        // IsChecked is nullable, so only an explicit true reveals the value; false and null both
        // mask it.
        if (toggle.IsChecked == true)
        {
            // The plain TextBox is assumed to be bound to the view model value, so it already
            // shows the current text.
            plain.Visibility = Visibility.Visible;
            masked.Visibility = Visibility.Collapsed;
            plain.Focus();
            // Puts the caret at the end so further typing appends; a null Text gives position 0.
            plain.CaretIndex = plain.Text?.Length ?? 0;
        }
        else
        {
            // Copied from the view model because edits made while revealed only reached the view
            // model. Setting Password raises the changed handler, which writes back the same
            // value.
            masked.Password = current() ?? string.Empty;
            masked.Visibility = Visibility.Visible;
            plain.Visibility = Visibility.Collapsed;
            masked.Focus();
        }
    }
}
