/*
 * A modal WPF dialog for reviewing a reference standard. The user records where its radius comes
 * from and the conditions it applies to, and chooses between a fixed-half-width Bruker window and
 * the historical point. Within that window, points can be picked by an automatic policy or by a
 * manual selection confirmed in a nested point-review dialog. The constructor builds every control
 * and wires handlers that share the local policies and the PendingManualSelection property. Save
 * turns the controls into a cloned draft reference, builds a ReferenceReview on a background task,
 * then publishes Review and Extraction and closes with DialogResult true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.App.Controls;
using PelbeTor.Core;

namespace PelbeTor.App.Views;

public sealed class ReferenceEvidenceWindow : Window
{
    /// <summary>
    /// Assigned only by a successful save, just before DialogResult becomes true, so callers should
    /// read it only after ShowDialog returns true.
    /// </summary>
    public ReferenceReview Review { get; private set; }
    /// <summary>
    /// The extraction spec of the saved draft; null when the shared-window checkbox was off at save
    /// time.
    /// </summary>
    public ReferenceExtractionSpec? Extraction { get; private set; }
    /// <summary>
    /// Starts as the manual selection already stored on the reference. A confirmed point review
    /// replaces it. Unchecking the window, checking automatic selection or editing the half-width
    /// clears it. When non-null at save, it becomes ManualSelection and suppresses the automatic
    /// PointSelection.
    /// </summary>
    public ReferenceManualSelectionDecision? PendingManualSelection { get; private set; }

    /// <summary>
    /// Passes null settings, so point review stays disabled and the notice asks the user to open
    /// the window from the active project.
    /// </summary>
    public ReferenceEvidenceWindow(SampleConfiguration sample,
        ReferenceSelection reference) : this(sample, reference, null)
    {
    }

    public ReferenceEvidenceWindow(SampleConfiguration sample,
        ReferenceSelection reference, AnalysisSettings? settings)
    {
        // Null settings leave pointSettings null, and that null is what disables point review
        // throughout the constructor.
        var pointSettings = settings is null ? null : AnalysisRunner.Clone(settings);
        PendingManualSelection = reference.Extraction?.ManualSelection;
        Title = Text("Revisar evidencia de referencia",
            "Review standard evidence");
        Width = 760; Height = 780; MinWidth = 620; MinHeight = 570;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(24) };
        var scroll = new ScrollViewer { Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;

        // Header shows ppm with four decimals and the radius with up to three, so a radius of 0.5
        // prints as "0.5".
        panel.Children.Add(new TextBlock { Text =
            $"{reference.Label} · {reference.Ppm:0.0000} ppm · Rh {reference.KnownRadiusAngstrom:0.###} Å",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        panel.Children.Add(new TextBlock { Text = Text(
            "Confirme identidad y aplicabilidad del radio en esta preparación. Un desplazamiento químico o un buen R² no demuestran identidad. No es obligatorio usar TTMS.",
            "Confirm identity and applicability of the radius in this preparation. Chemical shift or high R² does not establish identity. TTMS is optional."),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        panel.Children.Add(new TextBlock { Text = Text(
            "Fuente del Rh / protocolo de laboratorio (obligatorio)",
            "Rh source / laboratory protocol (required)"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        var source = new TextBox { MinHeight = 32,
            Text = reference.Review?.RadiusEvidence ?? "" };
        panel.Children.Add(source);
        panel.Children.Add(new TextBlock { Text = Text(
            "Identidad, disolvente, temperatura y condiciones de viscosidad/interacción a las que se aplica Rh",
            "Identity, solvent, temperature and viscosity/interaction conditions for this Rh"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        var note = new TextBox { Height = 105, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, Text = reference.Review?.UserNote ?? "" };
        panel.Children.Add(note);
        // Checked when the reference has never been reviewed or already has an extraction spec. A
        // reviewed reference without a spec therefore opens on the historical point.
        var raw = new CheckBox { Content = Text(
            "Ventana Bruker compartida con Prime · media firmada y ajuste no lineal",
            "Bruker window shared with Prime · signed mean and nonlinear fit"),
            IsChecked = reference.Review is null || reference.Extraction is not null,
            Margin = new Thickness(0, 12, 0, 4) };
        panel.Children.Add(raw);
        panel.Children.Add(new TextBlock { Text = Text(
            "Semianchura fija (ppm). Desactivado conserva el punto histórico. Cambiar el método exige una revisión nueva; guardar no recalcula resultados.",
            "Fixed half-width (ppm). Off retains the historical point. Changing method requires a new review; saving does not recalculate results."),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        panel.Children.Add(new TextBlock { Text = Text(
            "Revisar y archivar sólo una referencia no utiliza el motor de inversión ni cambia su receta. Para un cálculo molecular con la ventana compartida se necesita un motor C#, no MATLAB: TRAIn nativo usa TRAIn; la biblioteca C# local (api) exige un método compatible y como máximo 512 bins. Antes de calcular elija explícitamente el motor, algoritmo y bins; guardar o propagar no los modifica automáticamente.",
            "Reviewing and archiving a reference only does not use an inversion engine or change your recipe. A molecular calculation using the shared window requires a C# engine, not MATLAB: native TRAIn uses TRAIn; the local C# library (api) requires a compatible method and at most 512 bins. Explicitly choose the engine, algorithm and bins before calculating; saving or propagating does not change them automatically."),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        // Defaults to 0.02 ppm. The "R" invariant format round-trips the stored value, so an
        // untouched box parses back to the same double.
        var width = new TextBox { Text =
            (reference.Extraction?.HalfWidthPpm ?? 0.02).ToString("R", CultureInfo.InvariantCulture) };
        panel.Children.Add(width);
        ReferencePointSelectionPolicy? pointPolicy = reference.Extraction?.PointSelection;
        // Point review and automatic selection both use this policy. It prefers the policy
        // recorded in a confirmed manual selection's evidence, then the stored automatic policy,
        // otherwise null.
        ReferencePointSelectionPolicy? reviewPolicy = reference.Extraction?.ManualSelection?.Evidence.Policy
            ?? pointPolicy;
        var selectPoints = new CheckBox {
            IsChecked = pointPolicy is not null, IsEnabled = raw.IsChecked == true,
            Margin = new Thickness(0, 12, 0, 4),
            Content = new TextBlock { Text = Text(
                "Seleccionar puntos admisibles automáticamente (nuevo protocolo)",
                "Automatically select admissible points (new protocol)"), TextWrapping = TextWrapping.Wrap }};
        panel.Children.Add(selectPoints);
        panel.Children.Add(new TextBlock { Text = Text(
            "Conserva el mayor número admisible de niveles de atenuación y comprueba R², incertidumbre y rango de b. No busca el mejor R² eliminando puntos a conveniencia: se registran todos los puntos excluidos y su motivo, el número conservado y los ajustes completo y seleccionado. Una señal presente con muy pocos niveles útiles sigue bloqueada. Desactivado y sin selección manual confirmada conserva el ajuste histórico; no se cambian resultados anteriores.",
            "Retains the largest admissible number of attenuation levels and checks R², uncertainty and b coverage. It does not seek the best R² by selectively deleting points: all exclusions and reasons, retained count and full/selected fits are recorded. A visible signal with too few useful levels remains blocked. Off, without a confirmed manual selection, retains the historical fit; previous results are unchanged."),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        var reviewPoints = new Button { Name = "ReferenceReviewFitPointsButton",
            Content = Text("Revisar puntos del ajuste…",
                "Review fit points…"), HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 8, 0, 6),
            IsEnabled = raw.IsChecked == true && pointSettings is not null
        };
        panel.Children.Add(reviewPoints);
        var manualNotice = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(manualNotice);
        // Message priority: a pending manual selection wins, then a missing settings warning, then
        // the general review hint. The text doubles as the error shown when review is refused.
        void updateManualNotice() => manualNotice.Text = PendingManualSelection is not null
            ? Text("Selección manual confirmada para esta rampa · aún no aplicada a la calibración. Guarde la revisión de identidad/Rh para usarla en el próximo cálculo; no modifica resultados anteriores ni se copia a otras rampas.",
                "Manual selection confirmed for this ramp · not yet applied to calibration. Save the identity/Rh review to use it for the next calculation; earlier results are unchanged and it is not copied to other ramps.")
            : pointSettings is null
                ? Text("Para revisar puntos abra esta ventana desde el proyecto activo: se necesita su configuración instrumental real; no se sustituye por valores predeterminados.",
                    "Open this window from the active project to review points: its actual instrumental settings are required; defaults are not substituted.")
                : Text("Puede revisar los puntos aunque el ajuste automático esté rechazado. La confirmación de puntos no asigna por sí sola una referencia ni aplica calibración; cancelar no cambia nada.",
                    "Points can be reviewed even when the automatic fit is rejected. Point confirmation alone neither assigns a reference nor applies calibration; cancellation changes nothing.");
        updateManualNotice();
        var acknowledged = new CheckBox { Content = Text(
            "He revisado identidad, solapamiento y aplicabilidad a la TE de esta rampa.",
            "I reviewed identity, overlap and applicability at this ramp's TE."),
            Margin = new Thickness(0, 14, 0, 14) };
        panel.Children.Add(acknowledged);
        // Each method change unticks the acknowledgement, so the user must reconfirm after any
        // change. Re-checking the window does not restore a cleared manual selection.
        raw.Checked += (_, _) => { selectPoints.IsEnabled = true;
            reviewPoints.IsEnabled = pointSettings is not null;
            acknowledged.IsChecked = false; };
        raw.Unchecked += (_, _) => { selectPoints.IsEnabled = false; reviewPoints.IsEnabled = false;
            PendingManualSelection = null; updateManualNotice();
            acknowledged.IsChecked = false; };
        selectPoints.Checked += (_, _) => { PendingManualSelection = null; updateManualNotice();
            acknowledged.IsChecked = false; };
        // Unchecking automatic selection keeps any pending manual selection, because the two are
        // alternatives rather than a pair.
        selectPoints.Unchecked += (_, _) => acknowledged.IsChecked = false;
        // Any edit to the half-width, even one that parses to the same number, discards the manual
        // selection, since its points were chosen inside the old window.
        width.TextChanged += (_, _) => { PendingManualSelection = null;
            updateManualNotice(); acknowledged.IsChecked = false; };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Foreground = System.Windows.Media.Brushes.Firebrick };
        panel.Children.Add(error);
        reviewPoints.Click += async (_, _) =>
        {
            // The busy check stops a second click from starting another inspection while one is
            // running.
            if (WindowActivity.IsBusy(this)) return;
            try
            {
                // Throwing the notice text routes it through the catch below into the red error
                // line.
                if (raw.IsChecked != true || pointSettings is null)
                    throw new InvalidOperationException(manualNotice.Text);
                // The comma is replaced before invariant parsing, so "0,015" and "0.015" both give
                // 0.015. Unparsable text throws and its message is shown.
                var spec = new ReferenceExtractionSpec
                {
                    CenterPpm = reference.Extraction?.CenterPpm ?? reference.Ppm,
                    HalfWidthPpm = Double.Parse(width.Text.Replace(',', '.'),
                        CultureInfo.InvariantCulture),
                    PointSelection = reviewPolicy
                };
                spec.Validate();
                // The background task receives a clone of the sample rather than the original
                // object held by the dialog.
                var frozenSample = AnalysisRunner.Clone(sample);
                ReferenceAttenuationReviewData data;
                // Begin marks the window busy until disposal, which covers the awaited inspection.
                // That state is what the busy checks and the Closing guard see.
                using (WindowActivity.Begin(this,
                    "Leyendo los puntos originales de esta rampa…",
                    "Reading this ramp's original points…"))
                    data = await System.Threading.Tasks.Task.Run(() =>
                        Infrastructure.ReferencePointReviewPreparation.Inspect(
                            frozenSample, pointSettings, spec, default));
                var window = new PelbeTor.DesktopUi.ReferencePointReviewWindow(this,
                    reference.Label, data, PendingManualSelection);
                // Cancelling the nested dialog, or closing it without a decision, returns here
                // with nothing changed.
                if (window.ShowDialog() != true || window.Decision is null) return;
                PendingManualSelection = window.Decision;
                reviewPolicy = window.Decision.Evidence.Policy;
                // Setting the manual decision and then unchecking automatic selection keeps them
                // exclusive. The Unchecked handler only clears the acknowledgement, so the new
                // decision survives.
                selectPoints.IsChecked = false;
                acknowledged.IsChecked = false;
                updateManualNotice(); error.Text = "";
            }
            catch (Exception ex)
            {
                error.Text = ex.Message;
            }
        };

        var buttons = new WrapPanel();
        panel.Children.Add(buttons);
        var save = new Button { Content = Text("Guardar revisión", "Save review"),
            Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 12, 12, 0) };
        save.Click += async (_, _) =>
        {
            if (WindowActivity.IsBusy(this)) return;
            try
            {
                // Control values are read here on the UI thread, because WPF controls cannot be
                // touched inside the Task.Run lambda.
                var sourceText = source.Text;
                var conditions = note.Text;
                var accepted = acknowledged.IsChecked == true;
                var draft = AnalysisRunner.Clone(reference);
                // PointSelection is chosen as follows: with a manual selection it is null; with
                // automatic selection checked it is reviewPolicy, else the stored policy, else a
                // new default policy; otherwise null. For example, a fresh reference with
                // automatic selection checked gets new ReferencePointSelectionPolicy().
                draft.Extraction = raw.IsChecked == true ? new ReferenceExtractionSpec {
                    CenterPpm = reference.Extraction?.CenterPpm ?? reference.Ppm,
                    HalfWidthPpm = Double.Parse(width.Text.Replace(',', '.'),
                        CultureInfo.InvariantCulture),
                    PointSelection = PendingManualSelection is not null ? null :
                        selectPoints.IsChecked == true ? reviewPolicy
                            ?? pointPolicy ?? new ReferencePointSelectionPolicy() : null,
                    ManualSelection = PendingManualSelection } : null;
                // Validation runs before the busy state starts, so an invalid spec reports its
                // message without starting the verification task.
                draft.Extraction?.Validate();
                using (WindowActivity.Begin(this,
                    "Verificando la referencia y las huellas de los datos…",
                    "Verifying the standard and data fingerprints…"))
                    Review = await System.Threading.Tasks.Task.Run(() => ReferenceReview.Manual(sample,
                        draft, sourceText, conditions, accepted));
                // Reached only when ReferenceReview.Manual succeeds. An exception leaves
                // Extraction and DialogResult untouched and the window open with the message.
                Extraction = draft.Extraction;
                DialogResult = true;
            }
            catch (Exception ex) { error.Text = ex.Message; }
        };
        buttons.Children.Add(save);
        // Closing is refused while busy, whether it comes from the title bar or the Cancel button,
        // so a running task can still finish and assign Review.
        Closing += (_, e) => { if (WindowActivity.IsBusy(this)) e.Cancel = true; };
        // IsCancel makes Escape and this button close the dialog with DialogResult false, leaving
        // Review and Extraction unset.
        var cancel = new Button { Content = Text("Cancelar", "Cancel"),
            IsCancel = true, Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(cancel);
    }

    /// <summary>
    /// Spanish is returned only when UiText.Language is exactly "es"; any other value, including
    /// null, gives English.
    /// </summary>
    internal static string Text(string es, string en) =>
        PelbeTor.Core.UiText.Language == "es" ? es : en;
}
