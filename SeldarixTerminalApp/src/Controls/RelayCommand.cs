/*
 * Wraps a delegate as a WPF ICommand. With no predicate it is always executable, and because
 * CanExecuteChanged is forwarded to CommandManager.RequerySuggested, WPF re-queries the predicate
 * on its own schedule.
 */
using System.Windows.Input;

namespace Seldarix.Terminal.App.Controls;

/// <summary>Synchronous command: runs <c>Action&lt;object?&gt;</c>; CanExecute is re-queried through CommandManager.</summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
