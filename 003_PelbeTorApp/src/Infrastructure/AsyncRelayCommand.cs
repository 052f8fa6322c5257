/*
 * Runs an asynchronous delegate as an ICommand, blocking re-entry until the awaited task finishes
 * and sending failures other than requested cancellation to AppErrorReporter.
 */
using System.Windows.Input;

namespace PelbeTor.App.Infrastructure;

public sealed class AsyncRelayCommand(Func<object?, Task> execute, Predicate<object?>? canExecute = null) : ICommand
{
    private bool _isExecuting;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_isExecuting && (canExecute?.Invoke(parameter) ?? true);

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
            return;

        // The flag is set before the event fires, so bound controls see CanExecute false for the
        // whole await; the finally clears it and notifies again even after a failure.
        _isExecuting = true;
        try
        {
            RaiseCanExecuteChanged();
            await execute(parameter);
        }
        catch (OperationCanceledException exception) when (exception.CancellationToken.IsCancellationRequested)
        {
            // User-requested cancellation is not reported as an error.
        }
        catch (Exception exception)
        {
            AppErrorReporter.Report(exception, "Async command: " + execute.Method.Name);
        }
        finally
        {
            _isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
