using System;
using System.Windows.Input;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Backs the confirmation dialog. <see cref="RequiresInput"/> optionally gates
/// confirmation on the user typing a value, and <see cref="IsBusy"/> holds
/// Confirm and Cancel disabled while an operation is in flight.
/// </summary>
public sealed class ConfirmDialogViewModel : ViewModelBase
{
    public string           Title        { get; init; } = "";
    public string           Message      { get; init; } = "";
    public bool             HasMessage   => !string.IsNullOrEmpty(Message);
    public string           ConfirmLabel { get; init; } = "Confirm";
    public bool             Destructive  { get; init; }

    // Null = no input control shown; any non-null value, including "",
    // shows a single-line input with that watermark.
    public string?          InputWatermark { get; init; }
    public bool             ShowInput      => InputWatermark != null;
    public bool             RequiresInput  { get; init; }
    public int              MinInputLength { get; init; } = 1;

    private string _input = "";
    public string Input
    {
        get => _input;
        set
        {
            // Re-evaluating CanExecute here is what re-enables Confirm once enough text is typed;
            // only a real change triggers it.
            if (SetProperty(ref _input, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    private bool   _isBusy;
    private string _errorMessage = "";

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // Flipping busy must requery both commands, or their enabled state stays stale until
            // WPF's next input event.
            if (SetProperty(ref _isBusy, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            // HasError is derived from the backing field, so it needs its own change notification.
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    public RelayCommand ConfirmCommand { get; }
    public RelayCommand CancelCommand  { get; }

    /// <summary>
    /// Both actions are optional; executing a command with no handler set does nothing.
    /// </summary>
    public Action? Confirm;
    public Action? Cancel;

    public ConfirmDialogViewModel()
    {
        ConfirmCommand = new RelayCommand(
            _ => Confirm?.Invoke(),
            _ => !IsBusy && (!RequiresInput || Input.Trim().Length >= Math.Max(1, MinInputLength)));
        CancelCommand = new RelayCommand(
            _ => Cancel?.Invoke(),
            _ => !IsBusy);
    }
}
