/*
 * Subscribes to the dispatcher, AppDomain, unobserved-task and reporter error sources, and routes
 * each one to an injected notify callback and shutdown action. A dispatcher exception is logged as
 * fatal, shown once with the fatal flag set, and then ends the app with exit code 1. Reported
 * errors are shown as non-fatal notices on the UI thread unless shutdown or a fatal error is
 * already under way. Dispose removes every subscription, including the static ones that would
 * otherwise keep this instance reachable.
 */
using PelbeTor.Core;
using System.Windows;
using System.Windows.Threading;

namespace PelbeTor.App.Infrastructure;

/// <summary>Converts unexpected code defects into persistent, bilingual, actionable diagnostics. Expected user and data conditions remain ordinary validation messages.</summary>
public sealed class ApplicationErrorHandling : IDisposable
{
    private readonly Application _app;
    private readonly Action<AppErrorNotice, bool> _notify;
    private readonly Action<int> _shutdown;
    private bool _fatalError;

    public ApplicationErrorHandling(Application app, Action<AppErrorNotice, bool> notify, Action<int>? shutdown = null)
    {
        _app = app;
        _notify = notify;
        // Tests can pass their own shutdown action. Otherwise Application.Shutdown is used.
        _shutdown = shutdown ?? app.Shutdown;
        app.DispatcherUnhandledException += OnDispatcherError;
        AppDomain.CurrentDomain.UnhandledException += OnDomainError;
        TaskScheduler.UnobservedTaskException += OnUnobservedTask;
        AppErrorReporter.ErrorReported += OnCommandError;
    }

    /// <summary>
    /// This handler only writes to disk and shows no UI. Thrown objects that are not exceptions are
    /// wrapped so they can still be logged.
    /// </summary>
    private void OnDomainError(object sender, UnhandledExceptionEventArgs e)
        => AppErrorReporter.Write(e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject.ToString()), "AppDomain unhandled exception", fatal: true);

    private void OnUnobservedTask(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Report also raises ErrorReported, which reaches OnCommandError, so a faulted background
        // task shows up as a non-fatal notice.
        AppErrorReporter.Report(e.Exception, "Unobserved background task");
        e.SetObserved();
    }

    private void OnCommandError(AppErrorNotice notice)
    {
        if (_app.Dispatcher.HasShutdownStarted || _fatalError) return;
        // Notices can be raised from non-UI threads. The call is posted to the dispatcher, and
        // both guards are checked again when it runs there.
        if (!_app.Dispatcher.CheckAccess()) { _app.Dispatcher.InvokeAsync(() => OnCommandError(notice)); return; }
        _notify(notice, false);
    }

    private void OnDispatcherError(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // The log is written first so its path can go into the notice.
        string? log = AppErrorReporter.Write(e.Exception, "UI dispatcher", fatal: true);
        // Marking the exception handled stops WPF's default termination. Shutdown is then
        // requested explicitly below.
        e.Handled = true;
        // A second dispatcher failure, for example while the fatal notice is open, skips
        // notification and shuts down at once.
        if (_fatalError) { _shutdown(1); return; }
        _fatalError = true;
        // The finally block shuts down even if showing the notice throws.
        try { _notify(new AppErrorNotice("UI dispatcher", e.Exception.Message, log), true); }
        catch (Exception failure) { AppErrorReporter.Write(failure, "Fatal error notification"); }
        finally { _shutdown(1); }
    }

    public void Dispose()
    {
        _app.DispatcherUnhandledException -= OnDispatcherError;
        AppDomain.CurrentDomain.UnhandledException -= OnDomainError;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTask;
        AppErrorReporter.ErrorReported -= OnCommandError;
    }
}
