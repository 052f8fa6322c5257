/*
 * Hosts the local assistant view. The view model is built from the host and session and focused on
 * the optional ppm. Its Busy flag opens a cancellable activity indicator whose detail text follows
 * Status. A one-second timer, started on Loaded, asks the view model to check its context. On
 * Closed, the indicator, handler and timer are released before the view model is disposed
 * asynchronously.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using PelbeTor.App.Controls;
using PelbeTor.App.Infrastructure;
using PelbeTor.App.ViewModels;

namespace PelbeTor.App.Views;

public partial class LocalAssistantWindow
{
    public LocalAssistantViewModel ViewModel { get; }

    public LocalAssistantWindow(MainViewModel host, SpectrumRegionSession session, Action<double?> review,
        double? ppm = null, string? modelDirectory = null, string? traceDirectory = null,
        ResinDrareDex.LocalAI.AssistantRuntime? runtime = null,
        Action<PelbeTor.Core.AssistantCandidate>? reviewReference = null,
        Func<PelbeTor.Core.SecondaryAdviceSnapshot?>? secondary = null)
    {
        ViewModel = new LocalAssistantViewModel(host, session, review, modelDirectory,
            traceDirectory, runtime, reviewReference, secondary);
        InitializeComponent();
        DataContext = ViewModel;
        ViewModel.SetFocus(ppm);
        // The handler below captures this, and ??= keeps one indicator per busy period.
        IDisposable? activity = null;
        PropertyChangedEventHandler progress = (_, e) =>
        {
            if (e.PropertyName != nameof(LocalAssistantViewModel.Busy)) return;
            if (ViewModel.Busy)
            {
                activity ??= WindowActivity.Begin(this, "Preparando la respuesta de Beatrix",
                    "Preparing Beatrix's answer", () => ViewModel.CancelCommand.Execute(null),
                    detail: () => ViewModel.Status);
            }
            else
            {
                activity?.Dispose();
                activity = null;
                // When an answer finishes, the answer pane scrolls back to its start.
                AnswerScroll.ScrollToTop();
            }
        };
        ViewModel.PropertyChanged += progress;
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        EventHandler check = (_, _) => ViewModel.CheckContext();
        timer.Tick += check;
        Loaded += (_, _) => timer.Start();
        // DisposeAsync comes last, after the timer and handler are detached, so no tick or
        // notification reaches a disposed view model.
        Closed += async (_, _) =>
        {
            activity?.Dispose();
            ViewModel.PropertyChanged -= progress;
            timer.Stop();
            timer.Tick -= check;
            await ViewModel.DisposeAsync();
        };
    }
}
