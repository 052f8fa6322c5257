/*
 * Keeps the inversion-settings panel's options, notices, enabled states and panel visibility in
 * step with the MainViewModel's Settings. RefreshOptions is the central recompute, and nearly
 * every event ends by calling it: load, language change, data-context change, focus loss,
 * selection change and each click handler. Many of these calls are queued through
 * Dispatcher.BeginInvoke instead of running inline. Click handlers return early unless CanEdit
 * holds, then write Settings directly, call UpdateTarget on affected bindings, and report the
 * change through NotifyExplicitScientificConfigurationChange with Spanish and English text. Text
 * is Spanish only when UiText.Language equals "es"; any other value gets English.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PelbeTor.App.ViewModels;
using PelbeTor.Core;

namespace PelbeTor.App.Views;

public partial class InversionSettingsView : UserControl
{
    /// <summary>
    /// Only its first seven characters are displayed, in the method description that RefreshOptions
    /// builds for methods other than "train".
    /// </summary>
    private const string PinnedRevision = "1d2656377a95833c4f7b0b5da2e3b6aca908f9f0";

    /// <summary>
    /// Raised by AskMethodBeatrix_Click with empty event args; the view itself does nothing else
    /// with it.
    /// </summary>
    public event EventHandler? AskBeatrix;

    public InversionSettingsView()
    {
        InitializeComponent();
        // The static UiText.LanguageChanged event is subscribed on Loaded and unsubscribed on
        // Unloaded. This keeps the static event from referencing the view while it is out of the
        // tree, and stops repeated Loaded events from stacking subscriptions.
        Loaded += (_, _) =>
        {
            UiText.LanguageChanged += LanguageChanged;
            RefreshOptions();
        };
        Unloaded += (_, _) => UiText.LanguageChanged -= LanguageChanged;
        // The refresh is queued rather than run inline, so it runs only after the current event
        // handling has returned.
        DataContextChanged += (_, _) => Dispatcher.BeginInvoke(RefreshOptions);
        LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(RefreshOptions);
        // Registered on the view itself, this catches the bubbling TextChanged of every TextBox
        // inside it. Each edit refreshes only the tuning status line, not the whole layout.
        AddHandler(
            TextBox.TextChangedEvent,
            new TextChangedEventHandler((_, _) => Dispatcher.BeginInvoke(RefreshTuningStatus)));
    }

    private void LanguageChanged(object? sender, EventArgs e)
        => Dispatcher.BeginInvoke(RefreshOptions);

    private void AskMethodBeatrix_Click(object sender, RoutedEventArgs e)
        => AskBeatrix?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Shared by several selectors, so each branch checks the sender. Keyboard focus inside a
    /// selector is what separates a user's choice from a selection change made by a binding.
    /// </summary>
    private void MethodOptions_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A user choosing the "native" engine forces the method to "train". RefreshOptions keeps
        // MethodSelector disabled outside the "api" engine, so the user cannot change the method
        // back there.
        if (sender == EngineSelector && EngineSelector.IsKeyboardFocusWithin
            && EngineSelector.SelectedValue as string == "native")
        {
            var engineModel = DataContext as MainViewModel;
            if (engineModel is not null && engineModel.CanEdit)
            {
                engineModel.Settings.InversionMethod = "train";
                // Settings was written directly, so the method selector re-reads its bound value
                // to show "train".
                MethodSelector.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateTarget();
                engineModel.NotifyExplicitScientificConfigurationChange(
                    "Ha elegido el motor TRAIn nativo: método TRAIn. La malla y el modo α se conservan; revise compatibilidad antes de calcular.",
                    "You selected the native TRAIn engine: method TRAIn. Grid and alpha mode are retained; review compatibility before calculating.");
            }
        }
        // This runs for any combo box the user is working in, including the engine case above,
        // after that case has forced the method.
        if (sender is ComboBox changedInput
            && changedInput.IsKeyboardFocusWithin
            && DataContext is MainViewModel model
            && model.CanEdit)
            model.RefreshScientificConfigurationNotice();
        // Selection changes raised before the view is loaded skip the refresh; the Loaded handler
        // runs RefreshOptions anyway.
        if (IsLoaded) Dispatcher.BeginInvoke(RefreshOptions);
    }

    private void RefreshOptions()
    {
        // Without a MainViewModel, the controls keep whatever state they last had.
        if (DataContext is not MainViewModel model) return;
        var settings = model.Settings;
        var usesTrain = InversionSettings.UsesTrain(settings);
        var method = settings.InversionMethod;
        var automatic = settings.AutomaticSupport is not null;
        var automaticAvailable = SupportsAutomaticRange(settings);
        AutomaticMeasuredSupport.IsChecked = automatic;
        // While Auto is already on, the checkbox stays enabled even if the settings no longer
        // qualify, so the user can still switch it off. While off, it is enabled only when
        // SupportsAutomaticRange holds; for example, engine "api" disables it.
        AutomaticMeasuredSupport.IsEnabled = model.CanEdit && (automatic || automaticAvailable);
        // The "unavailable" notice takes precedence, so it is shown even when Auto is on but the
        // settings no longer qualify.
        AutomaticMeasuredNotice.Text = !automaticAvailable
            ? Localize(
                "Para usar Automático, seleccione TRAIn nativo, malla logarítmica y eje D; retire antes cualquier propuesta fija vinculada a una sola rampa. No se cambia el método.",
                "To use Auto, select native TRAIn, a log grid and the D axis; explicitly remove any fixed proposal bound to a single ramp first. The method is not changed.")
            : automatic
                ? Localize(
                    "Auto: el cálculo nuevo parte de los límites medidos y comprueba los datos propios de cada rampa. Desmarque para fijar los límites manualmente. No se cambian resultados guardados.",
                    "Auto: a new calculation starts from the measured limits and checks each ramp’s own data. Uncheck to set fixed limits manually. Saved results stay unchanged.")
                : Localize(
                    "Manual: se usa la malla de la receta. Active Automático para comprobar cada rampa al calcular. La estimación de las señales puede consultarse antes de calcular.",
                    "Manual: the recipe’s grid is used. Enable Auto to check each ramp when calculating. You can preview a signal-based estimate first.");
        // The manual limit boxes keep their values but become read-only while Auto is on.
        ManualMeasuredMaximum.IsReadOnly = ManualMeasuredMinimum.IsReadOnly = automatic;
        // The method items carry both names; only the display path changes with the language.
        MethodSelector.DisplayMemberPath = UiText.Language == "es" ? "NameEs" : "NameEn";
        SupportPolicyCheck.IsChecked = settings.SupportPolicy is not null;
        SupportRangeSummary.Text = settings.SupportPolicy is null
            ? UiText.Language == "es"
                ? "Receta histórica conservada: límites D CORREGIDOS (o eje del núcleo). Sin el nuevo control de soporte. Activar cambia explícitamente la convención de los mismos números para cálculos futuros; revíselos antes de calcular."
                : "Historical recipe retained: CORRECTED D limits (or kernel axis). No new support check. Enabling explicitly changes the convention of the same numerical limits for future calculations; review them before calculating."
            : UiText.Language == "es"
                ? "D mínima/máxima se declaran MEDIDAS, antes de TTMS y temperatura. El control bloquea señales utilizables fuera del rango; no amplía la malla ni valida especies o ruido."
                : "Minimum/maximum D are MEASURED, before TTMS and temperature. The check blocks usable signals outside the range; it does not expand the grid or validate species or noise.";
        // Auto overrides the summary chosen just above, whether or not a support policy exists.
        if (automatic)
        {
            SupportRangeSummary.Text = Localize(
                "Automático usa la convención D MEDIDA, antes de TTMS y temperatura. Los valores visibles son el punto de partida, no el intervalo final ni la escala del gráfico.",
                "Auto uses MEASURED D before TTMS and temperature. The displayed limits are starting values, not the final interval or plot scale.");
        }
        // Called here as well, so a language change also updates the tuning status line.
        RefreshTuningStatus();
        MethodAdapterDescription.Text = method == "train"
            ? UiText.Language == "es"
                ? "En ResinDrareDex: TRAIn original con residuo NNLS y α = termFac; no la variante API de ruido fijo."
                : "In ResinDrareDex: original TRAIn with NNLS residual and α = termFac, not the upstream fixed-noise variant."
            : UiText.Language == "es"
                ? "Implementación local diffusion-inversion · versión fijada " + PinnedRevision[..7]
                : "Local diffusion-inversion implementation · pinned version " + PinnedRevision[..7];
        Show(TrainPanel, usesTrain);
        Show(ApiParameterPanel, !usesTrain);
        // Method choice, catalogue, grid button and help card are tied to the "api" engine. With
        // "native", the method is the one forced in MethodOptions_Changed.
        MethodSelector.IsEnabled = settings.InversionEngine == "api";
        Show(ApiCataloguePanel, settings.InversionEngine == "api");
        Show(ApiGridButton, settings.InversionEngine == "api");
        Show(BeatrixMethodCard, settings.InversionEngine == "api");
        // Guidance is shown only for the "api" engine and a method listed in GridMethods.
        // Otherwise the title shows the raw method id and the warning asks for a compatible
        // method.
        if (settings.InversionEngine == "api" && InversionSettings.GridMethods.Contains(method))
        {
            var guide = InversionGuidance.Get(method);
            MethodGuideTitle.Text = guide.Name;
            MethodGuidePurpose.Text = guide.Purpose(UiText.Language);
            // An ordinal, case-sensitive replacement of one fixed word in the guide text before it
            // is shown.
            MethodGuideParameters.Text = guide.Parameters(UiText.Language).Replace("Nerea", "Beatrix", StringComparison.Ordinal);
            // The warnings take the number of enabled peaks, not the total peak count.
            MethodGuideWarnings.Text = InversionGuidance.Warnings(
                settings, model.Peaks.Count(peak => peak.Enabled), UiText.Language);
        }
        else
        {
            MethodGuideTitle.Text = method;
            MethodGuidePurpose.Text = "";
            MethodGuideParameters.Text = "";
            MethodGuideWarnings.Text = UiText.Language == "es"
                ? "Elija un método compatible con atenuaciones."
                : "Choose an attenuation-compatible method.";
        }
        Show(ReviewLegacyTrainButton, settings.LegacyTrainL2RequiresReview);
        LCurveOption.IsEnabled = InversionSettings.SupportsLcurve(settings);
        Show(ApiPenaltyPanel, InversionSettings.UsesPenalty(method));
        // The panel needs both L-curve support and alpha mode "lcurve". If support is lost while
        // the mode is still "lcurve", the option is disabled and the panel hidden, but AlphaMode
        // is left unchanged.
        Show(LCurvePanel, InversionSettings.SupportsLcurve(settings) && settings.AlphaMode == "lcurve");
        Show(OrderPanel, InversionSettings.UsesOrder(method));
        Show(NoisePanel, method is "palma" or "omp");
        Show(SparsePanel, InversionSettings.UsesSparse(method));
        Show(LowRankPanel, method is "lowrank_sparse" or "reweighted_lowrank_sparse");
        Show(EntropyPanel, method == "palma");
        Show(OuterPanel, method == "curvature_reweighted");
        Show(SupportPanel, method == "omp");
        // Only the exact lowercase "lambda" becomes λ; string.Replace(string, string) compares
        // ordinally.
        PenaltyLabel.Text = InversionSettings.ParameterName(settings).Replace("lambda", "λ");
        // Reuses the label text set on the line above, so both show the same parameter name.
        ApiParameterDescription.Text = UiText.Language == "es"
            ? $"Parámetro: {PenaltyLabel.Text}. Sólo se muestran opciones utilizadas por {method}. TRAIn del catálogo utiliza el port original y su NNLS, no la variante de radio de ruido fijo de la API."
            : $"Parameter: {PenaltyLabel.Text}. Only options used by {method} are shown. Catalogue TRAIn uses the original port and its NNLS, not the API fixed-noise-radius variant.";
    }

    /// <summary>
    /// Checking creates a new default SupportPolicy; unchecking sets it to null.
    /// </summary>
    private void SupportPolicy_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel model || !model.CanEdit) return;
        model.Settings.SupportPolicy = SupportPolicyCheck.IsChecked == true ? new() : null;
        if (model.Settings.SupportPolicy is not null)
        {
            // Enabling the policy also forces the "diffusion" axis mode, and the axis selector is
            // refreshed because Settings was written directly.
            model.Settings.InversionAxisMode = "diffusion";
            AxisConventionSelector.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateTarget();
        }
        model.NotifyExplicitScientificConfigurationChange(
            "Cambio explícito del control de soporte; revise la convención D y sus límites. No se recalculan resultados guardados.",
            "Explicit support-check change; review the D convention and limits. Saved results are not recalculated.");
        RefreshOptions();
    }

    /// <summary>
    /// All six conditions must hold. With SupportPolicy null, both ?. checks yield null and pass.
    /// For example, native + train + log + diffusion with no policy gives true, while a policy
    /// holding a Proposal gives false.
    /// </summary>
    private static bool SupportsAutomaticRange(AnalysisSettings settings) =>
        settings.InversionEngine == "native"
        && settings.InversionMethod == "train"
        && settings.GridSpacing == "log"
        && settings.InversionAxisMode == "diffusion"
        && settings.SupportPolicy?.Proposal is null
        && settings.SupportPolicy?.LinearProposal is null;

    private void AutomaticMeasuredSupport_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel model || !model.CanEdit) return;
        var enabled = AutomaticMeasuredSupport.IsChecked == true;
        // A disallowed enable leaves Settings untouched. RefreshOptions then sets the checkbox
        // back from Settings, so it shows unchecked again. Disabling is never blocked here.
        if (enabled && !SupportsAutomaticRange(model.Settings))
        {
            RefreshOptions();
            return;
        }
        // A new default AutomaticSupport object marks Auto as on; null marks it as off.
        model.Settings.AutomaticSupport = enabled ? new() : null;
        model.NotifyExplicitScientificConfigurationChange(
            "Modo de soporte D cambiado para futuros cálculos: cada rampa conserva su calibración. Los resultados anteriores no cambian.",
            "D-support mode changed for future calculations: each ramp keeps its calibration. Earlier results do not change.");
        RefreshOptions();
    }

    private void ReviewLegacyTrain_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel model || !model.CanEdit) return;
        // Clearing the flag hides ReviewLegacyTrainButton on the next refresh. Alpha mode is set
        // to "manual", and AlphaModeSelector is refreshed below for that reason.
        model.Settings.LegacyTrainL2RequiresReview = false;
        model.Settings.AlphaMode = "manual";
        model.NotifyExplicitScientificConfigurationChange(
            "Ha aceptado explícitamente α = termFac para cálculos futuros. Los históricos se conservan.",
            "You explicitly accepted alpha = termFac for future calculations. Historical results are retained.");
        AlphaModeSelector.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateTarget();
        RefreshOptions();
    }

    private void SetApiGrid_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel model && model.CanEdit)
        {
            // The size is overwritten without checking the current value; the bins input re-reads
            // it below.
            model.Settings.GridSize = 256;
            model.NotifyExplicitScientificConfigurationChange(
                "Malla API establecida explícitamente en 256 bins; sólo para futuros cálculos.",
                "API grid explicitly set to 256 bins; future calculations only.");
            GridBinsInput.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            RefreshOptions();
        }
    }

    private void RefreshTuningStatus()
    {
        if (DataContext is not MainViewModel model) return;
        var standard = Infrastructure.AlgorithmTuningDefaults.IsStandard(model.Settings);
        TuningStatus.Text = standard
            ? UiText.Language == "es" ? "Algoritmo · valores estándar" : "Algorithm · standard values"
            : UiText.Language == "es"
                ? "Algoritmo · ajustes personalizados conservados · revise Avanzado"
                : "Algorithm · custom settings retained · review Advanced";
        // The restore button follows CanEdit, not whether the values differ from the standard
        // ones.
        RestoreStandardInversionButton.IsEnabled = model.CanEdit;
    }

    private void RestoreStandard_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel model || !model.CanEdit) return;
        Infrastructure.AlgorithmTuningDefaults.Restore(model.Settings);
        model.NotifyExplicitScientificConfigurationChange(
            "Ha restablecido los parámetros numéricos del algoritmo. Revise todos los cambios pendientes antes de calcular; las calibraciones y los resultados anteriores se conservan.",
            "You restored the algorithm's numerical parameters. Review all pending changes before calculating; calibrations and previous results are retained.");
        // The walk starts at the window root so that tuning inputs bound outside this view are
        // refreshed too. It falls back to this view when there is no window.
        var parent = Window.GetWindow(this) as DependencyObject ?? this;
        RefreshBindings(parent);
        RefreshOptions();
    }

    private static string Localize(string es, string en) =>
        UiText.Language == "es" ? es : en;

    private static void Show(UIElement element, bool visible) =>
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Strips a leading "Settings." (nine characters) and looks the rest up in the tuning property
    /// list. For example, "Settings.GridSize" is checked as "GridSize", a path without the prefix
    /// is checked as it stands, and null gives false.
    /// </summary>
    private static bool IsTuningPath(string? path)
    {
        if (path is null) return false;
        var property = path.StartsWith("Settings.", StringComparison.Ordinal) ? path[9..] : path;
        return Infrastructure.AlgorithmTuningDefaults.Properties.Contains(property);
    }

    /// <summary>
    /// A recursive visual-tree walk. Only TextBox.Text and ComboBox.SelectedValue bindings whose
    /// path names a tuning property are re-read from the source; other properties and control types
    /// are left as they are.
    /// </summary>
    private static void RefreshBindings(DependencyObject parent)
    {
        if (parent is TextBox textBox)
        {
            var expression = textBox.GetBindingExpression(TextBox.TextProperty);
            if (expression is not null && IsTuningPath(expression.ParentBinding.Path?.Path))
                expression.UpdateTarget();
        }
        if (parent is ComboBox comboBox)
        {
            var expression = comboBox.GetBindingExpression(Selector.SelectedValueProperty);
            if (expression is not null && IsTuningPath(expression.ParentBinding.Path?.Path))
                expression.UpdateTarget();
        }
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); index++)
            RefreshBindings(System.Windows.Media.VisualTreeHelper.GetChild(parent, index));
    }
}
