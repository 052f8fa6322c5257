/*
 * Synchronous ICommand that runs its delegate only when the optional predicate allows it (no
 * predicate means always enabled) and sends any exception, including one from the predicate, to
 * AppErrorReporter.
 */
using System.Windows.Input;

namespace PelbeTor.App.Infrastructure;

public sealed class RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter)
    {
        try { if (CanExecute(parameter)) execute(parameter); }
        catch (Exception exception) { AppErrorReporter.Report(exception, "Command: " + execute.Method.Name); }
    }
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
