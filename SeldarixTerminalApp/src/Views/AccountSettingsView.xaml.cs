using System.Windows;
using System.Windows.Controls;
using Seldarix.Terminal.App.ViewModels;

namespace Seldarix.Terminal.App.Views;

public partial class AccountSettingsView : UserControl
{
    public AccountSettingsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private AccountSettingsViewModel? Vm => DataContext as AccountSettingsViewModel;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The dashboard keeps one view model, so the reset handler moves with the DataContext.
        if (e.OldValue is AccountSettingsViewModel old) old.PasswordFormReset -= OnPasswordFormReset;
        if (e.NewValue is AccountSettingsViewModel vm) vm.PasswordFormReset += OnPasswordFormReset;
    }

    // PasswordBox.Password is not bindable, so each box is copied into the view model by hand.
    private void OnCurrentPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) vm.CurrentPassword = CurrentPasswordInput.Password;
    }

    private void OnNewPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) vm.NewPassword = NewPasswordInput.Password;
    }

    private void OnConfirmPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) vm.ConfirmPassword = ConfirmPasswordInput.Password;
    }

    private void OnPasswordFormReset()
    {
        CurrentPasswordInput.Clear();
        NewPasswordInput.Clear();
        ConfirmPasswordInput.Clear();
    }
}
