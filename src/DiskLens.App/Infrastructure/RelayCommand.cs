/*
 * Wraps delegates as ICommand. RelayCommand runs a synchronous action. AsyncRelayCommand awaits a
 * task and, unless concurrent runs are allowed, reports itself unavailable while one is in flight.
 * CanExecuteChanged fires only around an async run or on an explicit RaiseCanExecuteChanged call.
 */
using System.Windows.Input;

namespace DiskLens.App.Infrastructure;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _executeAsync;
    private readonly Predicate<object?>? _canExecute;
    private readonly bool _allowConcurrentExecutions;
    /// <summary>
    /// This counts runs still in flight. It changes without locking, and ConfigureAwait(true)
    /// brings the decrement back to the captured context.
    /// </summary>
    private int _runningCount;

    public AsyncRelayCommand(Func<Task> executeAsync, Func<bool>? canExecute = null, bool allowConcurrentExecutions = false)
        : this(_ => executeAsync(), canExecute is null ? null : _ => canExecute(), allowConcurrentExecutions)
    {
    }

    public AsyncRelayCommand(Func<object?, Task> executeAsync, Predicate<object?>? canExecute = null, bool allowConcurrentExecutions = false)
    {
        _executeAsync = executeAsync;
        _canExecute = canExecute;
        _allowConcurrentExecutions = allowConcurrentExecutions;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With concurrency off and one run pending, _runningCount is 1, so this returns false whatever
    /// the predicate says.
    /// </summary>
    public bool CanExecute(object? parameter) => (_allowConcurrentExecutions || _runningCount == 0) && (_canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// Because this is async void, an exception from the delegate is rethrown on the captured
    /// context rather than handed back to the command source.
    /// </summary>
    public async void Execute(object? parameter) => await ExecuteAsync(parameter).ConfigureAwait(true);

    public async Task ExecuteAsync(object? parameter)
    {
        // Checking again here makes direct ExecuteAsync callers respect the same gate as bound
        // controls.
        if (!CanExecute(parameter))
        {
            return;
        }

        _runningCount++;
        // Raising before the await lets bound buttons disable themselves for the duration of the
        // run.
        RaiseCanExecuteChanged();
        try
        {
            await _executeAsync(parameter).ConfigureAwait(true);
        }
        finally
        {
            // Running this in finally restores the count and re-enables the command even when the
            // delegate throws.
            _runningCount--;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
