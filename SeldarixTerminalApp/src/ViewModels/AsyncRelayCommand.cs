/*
 * Wraps an asynchronous delegate as a WPF command. While a run is in flight, CanExecute returns
 * false and Execute ignores repeat calls. CanExecuteChanged is tied to
 * CommandManager.RequerySuggested.
 */
using System.Windows.Input;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Async-aware command: <c>Func&lt;Task&gt;</c> with a guard against double-invocation while running.</summary>
public class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// This is async void, so an exception from the delegate is rethrown on the captured context,
    /// but only after the finally block has cleared the flag.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (_isExecuting)
        {
            return;
        }
        _isExecuting = true;
        // Lets bound controls disable themselves while the task runs.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute(parameter);
        }
        finally
        {
            _isExecuting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
