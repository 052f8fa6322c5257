/*
 * Shows a read-only view of one experiment's raw receiver FID and compares noise estimates across
 * five tail windows, without changing any result. Picking an experiment in the combo box starts an
 * asynchronous load. The load reads the FID from the data root on a worker thread, thins its
 * second half for plotting, runs the noise estimate for each window start, and then fills the plot
 * and grid on the UI thread. A shared request counter and cancellation source, both captured by
 * the local Load function, make sure only the newest load, and only while the window is open, can
 * write to the controls.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.App.Controls;
using PelbeTor.Core;

namespace PelbeTor.App.Views;

public sealed class FlowNoiseWindow : Window
{
    /// <summary>
    /// One grid row per tested window; sigma and the pass flag are already formatted as display
    /// strings.
    /// </summary>
    public sealed record WindowCheck(string Window, string Sigma, string ChecksPassed, string Evidence);

    /// <summary>
    /// Starts as a completed task and is replaced by each new load, so callers can await whichever
    /// load ran last.
    /// </summary>
    public Task LoadingTask { get; private set; } = Task.CompletedTask;
    public FlowNoiseWindow(FlowInput input)
    {
        Title = Localized("Inspector de ruido · sólo lectura", "Noise inspector · read only");
        Width = 1000; Height = 710; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(18) }; Content = root;
        var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = Localized("FID sin apodización · ventanas alternativas", "Unapodized FID · alternative windows"), FontSize = 21, Margin = new Thickness(0, 0, 0, 10) });
        header.Children.Add(new TextBlock { Text = Localized("Exploración, no aprobación automática. Una ventana que pasa controles no valida ruido blanco ni convección. No cambia el diagnóstico ni los resultados. El modelo coloreado/covarianza general requiere validación adicional.", "Exploration, not automatic approval. Passing window checks does not validate white noise or convection. Diagnosis and results remain unchanged. A general colored-noise/covariance model requires further validation."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        // Each sample's expression can expand to several experiment numbers; duplicates are merged
        // and the list is sorted so the first entry is the lowest number.
        var experiments = new ComboBox { ItemsSource = input.Samples.SelectMany(s => ExperimentExpression.Parse(s.ExperimentExpression)).Distinct().Order().ToArray(), Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(experiments);
        var plot = new ScientificPlot { Height = 250, XAxisTitle = Localized("Índice complejo tras GRPDLY", "Complex index after GRPDLY"), YAxisTitle = Localized("Real (azul) / imaginario (naranja)", "Real (blue) / imaginary (orange)"), WheelZoomRequiresControl = true };
        header.Children.Add(plot);
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) }; header.Children.Add(note);
        var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, MinRowHeight = 32 }; root.Children.Add(grid);
        // "Sigma" is a literal rather than nameof, but it matches the record property of the same
        // name.
        foreach (var (binding, title, width) in new[] { (nameof(WindowCheck.Window), Localized("Ventana", "Window"), 105.0), ("Sigma", "σ", 90), (nameof(WindowCheck.ChecksPassed), Localized("Controles superados", "Checks passed"), 130), (nameof(WindowCheck.Evidence), Localized("Evidencia y límites", "Evidence and limits"), 600) })
            grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new System.Windows.Data.Binding(binding), Width = width });
        // State shared by every Load call and the Closed handler; it lives only on the UI thread.
        int request = 0; bool closed = false; CancellationTokenSource? cancel = null;
        // Raising the counter makes any load still running see a stale id, so it won't touch
        // controls after the window closes.
        Closed += (_, _) => { closed = true; request++; cancel?.Cancel(); };
        async Task Load(int experiment)
        {
            // Cancel the previous load first so only one background read stays useful at a time.
            int id = ++request; cancel?.Cancel(); var source = new CancellationTokenSource();
            try
            {
                // The activity scope is disposed when this try block ends, and it is given
                // source.Cancel so the busy indicator can stop this load.
                cancel = source; using var activity = WindowActivity.Begin(this, "Leyendo FID y caracterizando ruido", "Reading FID and characterizing noise", source.Cancel);
                // Clear the old results first so data from the previous experiment is never shown
                // under the new selection.
                plot.XValues = Array.Empty<double>(); plot.YValues = Array.Empty<double>(); plot.SecondaryYValues = Array.Empty<double>(); grid.ItemsSource = null;
                note.Text = Localized("Comprobando ventanas alternativas…", "Checking alternative windows…");
                try
                {
                    string directory = Path.Combine(input.DataRoot, experiment.ToString());
                    var analysis = await Task.Run(() =>
                    {
                        var fid = FlowNoiseInspection.ReadReceiverFid(directory);
                        source.Token.ThrowIfCancellationRequested();
                        // Only the second half of the FID is plotted, with about 1400 points at
                        // most; for example, 10000 points give first = 5000 and step = 3, so about
                        // 1667 points are kept.
                        int first = fid.Length / 2, step = Math.Max(1, (fid.Length - first) / 1400);
                        var indexes = Enumerable.Range(first, fid.Length - first).Where(i => (i - first) % step == 0).ToArray();
                        // Start fractions of the tail window; the 0.75 row matches the window the
                        // note names as the one used by diagnosis.
                        var checks = new double[] { .5, .65, .75, .875, .9375 }.Select(start =>
                        {
                            source.Token.ThrowIfCancellationRequested();
                            var (sigma, passed, evidence) = FlowNoise.Estimate(fid, start);
                            return new WindowCheck($"{start:P1}–100%", sigma.ToString("G5", UiText.Culture), passed ? Localized("Sí", "Yes") : Localized("No", "No"), evidence);
                        }).ToArray();
                        return (indexes.Select(i => (double)i).ToArray(), indexes.Select(i => fid[i].Real).ToArray(), indexes.Select(i => fid[i].Imaginary).ToArray(), checks);
                    }, source.Token);
                    // The await resumes on the UI thread; a closed window or a newer request drops
                    // this result silently.
                    if (closed || id != request) return;
                    // A current request that was cancelled through the activity still ends in the
                    // catch and shows the cancelled message.
                    source.Token.ThrowIfCancellationRequested();
                    plot.XValues = analysis.Item1; plot.YValues = analysis.Item2; plot.SecondaryYValues = analysis.Item3; plot.ResetView();
                    grid.ItemsSource = analysis.Item4;
                    note.Text = directory + Localized(" · Ventana usada por el diagnóstico: 75–100 %. Bandas no equivalen a IC.", " · Window used by diagnosis: 75–100%. Bands are not CIs.");
                }
                catch (Exception exception)
                {
                    // Only the current, still-open request may report an error, so a stale failure
                    // can't overwrite a newer load's note.
                    if (!closed && id == request)
                        note.Text = exception is OperationCanceledException ? Localized("Inspección cancelada.", "Inspection cancelled.") : exception.Message;
                }
                finally { if (id == request) cancel = null; }
            }
            finally { source.Dispose(); }
        }
        // A newer load clears the old source only if its id is still current, so it never discards
        // a later load's source.
        experiments.SelectionChanged += (_, _) => { if (experiments.SelectedItem is int experiment) LoadingTask = Load(experiment); };
        // Setting the index raises SelectionChanged, and that starts the first load.
        Loaded += (_, _) => experiments.SelectedIndex = 0;
        // The snapshot is built when the advisor asks for it, so it reflects the current note and
        // grid rows, or no rows while loading.
        SecondaryAdvisor.Register(this, () => new SecondaryAdviceSnapshot("noise", $"{Title} · {experiments.SelectedItem}", Localized("Exploración de ruido, no aprobación. Cambiar de ventana no valida ruido blanco ni elimina el bloqueo de corrección.", "Noise exploration, not approval. Changing windows does not validate white noise or remove correction gates."), $"{note.Text}\n{string.Join("\n", (grid.ItemsSource as WindowCheck[] ?? Array.Empty<WindowCheck>()).Select(r => $"{r.Window}: {r.Sigma} · {r.ChecksPassed} · {r.Evidence}"))}", ConvectionGuidance.Documents(UiText.Language).Where(d => d.Id is "FLOW_noise" or "FLOW_safety").ToArray(), WindowActivity.IsBusy(this)));
    }
    /// <summary>
    /// Any language code other than "es" falls back to English.
    /// </summary>
    internal static string Localized(string es, string en) => UiText.Language == "es" ? es : en;
}
