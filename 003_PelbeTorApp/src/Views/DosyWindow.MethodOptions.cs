/*
 * Builds and reads the method settings of the DOSY window: text fields are created with their
 * starting values, shown or hidden per selected algorithm, checked against per-algorithm standard
 * values, and finally parsed into a DosyOptions object. UpdateAlgorithm resets tuning fields when
 * the selection changes, writes the base method note, then calls UpdateEngineNote and
 * RefreshTuningStatus, which build on that note and on the current field text. The _fields and
 * _standardFields dictionaries, filled by Field, are shared by every method here and are looked up
 * by key. Every refresh method returns early while _refreshingLanguage is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.App.Views;

public sealed partial class DosyWindow : Window
{
    /// <summary>
    /// Wraps the label and box in one StackPanel so that UpdateAlgorithm can hide both by
    /// collapsing the box's parent; the initial text is also stored as the field's standard value.
    /// </summary>
    void Field(Panel panel, string key, string label, string initial)
    {
        StackPanel stack = new() { Margin = new Thickness(0, 4, 10, 4) };
        stack.Children.Add(
            new TextBlock()
            {
                Text = label,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 150,
            }
        );
        TextBox field = new() { Text = initial, Width = 77, Padding = new Thickness(5) };
        // Indexer assignment, so creating a field again under the same key replaces the earlier
        // entry instead of throwing.
        _fields[key] = field;
        _standardFields[key] = initial;
        stack.Children.Add(field);
        panel.Children.Add(stack);
    }

    /// <summary>
    /// Keys listed here are range, data-source and environment settings, so they are left out of
    /// the standard-value comparison and out of the reset to standard values.
    /// </summary>
    static bool IsTuningField(string key) =>
        key
            is not ("ppmMin" or "ppmMax" or "python" or "concNu" or "excluded" or "concK" or "concSource");

    /// <summary>
    /// Starts from the initial text of every tuning field, then overrides the values that depend on
    /// the algorithm; for example "silt-dosy" gets 500 iterations and an unknown id gets 100.
    /// </summary>
    Dictionary<string, string> StandardTuning()
    {
        Dictionary<string, string> values = _standardFields
            .Where(p => IsTuningField(p.Key))
            .ToDictionary(p => p.Key, p => p.Value);
        values["iterations"] = AlgorithmId switch
        {
            "mf-nnls256" or "train-mf-historical" or "silt-original" => "1000",
            "silt-dosy" => "500",
            "train-per-bin" or "grid-api" => "700",
            _ => "100",
        };
        // Discrete-component methods use a fixed diffusion grid of 0.1 to 15, matching what
        // UpdateAlgorithm writes and locks for them.
        if (AlgorithmId is "rai-s" or "dome-s")
        {
            values["dMin"] = "0.1";
            values["dMax"] = "15";
        }
        if (AlgorithmId == "silt-original")
            values["siltLowRank"] = "0.05";
        return values;
    }

    /// <summary>
    /// Reports standard only when every standard value matches the field numerically and every
    /// listed checkbox and combo box is in its reset state.
    /// </summary>
    void RefreshTuningStatus()
    {
        if (_refreshingLanguage)
            return;
        // Both sides are parsed with a comma turned into a point, so "0,05" and "0.05" compare
        // equal; any text that fails to parse makes the result non-standard.
        bool standard =
            StandardTuning()
            .All(p =>
                double.TryParse(
                    _fields[p.Key].Text.Replace(',', '.'),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double current
                )
                && double.TryParse(
                    p.Value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double expected
                )
                && current == expected
            )
            && _mfProtocol.SelectedIndex == 0
            && _mfAutoRank.IsChecked == true
            && _mfAutoPenalty.IsChecked == true
            && _fast.IsChecked == true
            && _lcurve.IsChecked != true
            && _trainSpacing.SelectedIndex == 0
            && _limitedMethod.SelectedIndex == 0
            && _attenuationNoise.SelectedIndex == 0;
        _tuningStatus.Text = standard
            ? T("Algoritmo · valores estándar", "Algorithm · standard values")
            : T(
                "Algoritmo · ajustes personalizados conservados · revise Avanzado",
                "Algorithm · custom settings retained · review Advanced"
            );
    }

    /// <summary>
    /// Puts controls back into the states that RefreshTuningStatus treats as standard, then writes
    /// the standard field values and recomputes the status label.
    /// </summary>
    void RestoreStandardTuning()
    {
        if (SignedV22Selected)
            _mfV22Editor.RestoreAlgorithmDefaults();
        _mfAutoRank.IsChecked = _mfAutoPenalty.IsChecked = _fast.IsChecked = true;
        _lcurve.IsChecked = false;
        _trainSpacing.SelectedIndex = 0;
        _limitedMethod.SelectedIndex = _attenuationNoise.SelectedIndex = 0;
        // The quality selector goes to index 1, the same index UpdateAlgorithm sets when the
        // algorithm changes.
        _quality.SelectedIndex = 1;
        foreach (var item in StandardTuning())
            _fields[item.Key].Text = item.Value;
        _noiseConfirmed.IsChecked = false;
        RefreshTuningStatus();
    }

    /// <summary>
    /// Gives the button a registered name so it can be looked up by name, picks the primary or
    /// secondary style resource, and wires the asynchronous action to Click.
    /// </summary>
    void AddButton(
        Panel panel,
        Button button,
        string title,
        Func<Task> action,
        string name,
        bool primary = false
    )
    {
        button.Content = title;
        button.Name = name;
        RegisterName(name, button);
        button.Margin = new Thickness(0, 0, 8, 8);
        button.SetResourceReference(StyleProperty, primary ? "PrimaryButton" : "SecondaryButton");
        // Any exception from the action is shown as its message in the status bar instead of
        // escaping the async event handler.
        button.Click += async (_, _) =>
        {
            try
            {
                await action();
            }
            catch (Exception exception)
            {
                _status.Text = exception.Message;
            }
        };
        panel.Children.Add(button);
    }

    /// <summary>
    /// Changes only the plot axes, either focusing on the signal or showing the full range, and
    /// returns a completed task so it fits the Func&lt;Task&gt; that AddButton expects.
    /// </summary>
    Task ChangeViewport(bool automatic)
    {
        if (automatic)
            Plot.FocusSignal();
        else
            Plot.ShowFullRange();
        _cursor.Text =
            T("Sólo han cambiado los ejes. Vista conservada: ", "Only axes changed. Retained view: ")
            + (_fieldView.SelectedItem?.ToString() ?? "Original");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adjusts visible fields, locked grid limits and the method note for the selected algorithm;
    /// on a real change of selection it also resets tuning values.
    /// </summary>
    void UpdateAlgorithm()
    {
        // Collapses the StackPanel that Field created, so the label and its box hide together.
        void Show(string key, bool visible) =>
            (_fields[key].Parent as FrameworkElement)!.Visibility = visible
                ? Visibility.Visible
                : Visibility.Collapsed;
        if (_refreshingLanguage)
            return;
        string algorithm = AlgorithmId;
        bool support = algorithm is "rai-s" or "dome-s";
        bool silt = algorithm is "silt-dosy" or "silt-original";
        bool matlabNnls = algorithm is "mf-nnls256" or "train-mf-historical";
        bool previousSupport = _configuredAlgorithm is "rai-s" or "dome-s";
        // Comparing against the stored previous selection keeps user edits intact when this runs
        // again without a change of algorithm.
        bool algorithmChanged = _configuredAlgorithm != MapSelectionId;
        _configuredAlgorithm = MapSelectionId;
        // While saved options are being restored, the reset is skipped so restored values are not
        // replaced by standard ones.
        if (algorithmChanged && !_restoringOptions)
        {
            // Entering a fixed-grid method saves the user's D limits first, because the code below
            // writes 0.1 and 15 into those fields.
            if (support && !previousSupport)
                _userGridLimitsBeforeFixedMethod = (_fields["dMin"].Text, _fields["dMax"].Text);
            // Grid limits and keys starting with field, projection or att keep their current text;
            // every other standard tuning value is written back.
            foreach (
                var standard in StandardTuning()
                    .Where(p =>
                        p.Key is not ("dMin" or "dMax")
                        && !p.Key.StartsWith("field", StringComparison.Ordinal)
                        && !p.Key.StartsWith("projection", StringComparison.Ordinal)
                        && !p.Key.StartsWith("att", StringComparison.Ordinal)
                    )
            )
                _fields[standard.Key].Text = standard.Value;
            // Leaving a fixed-grid method restores the saved D limits once and clears them, so a
            // later change does not restore them again.
            if (!support && previousSupport && _userGridLimitsBeforeFixedMethod is { } limits)
            {
                _fields["dMin"].Text = limits.Item1;
                _fields["dMax"].Text = limits.Item2;
                _userGridLimitsBeforeFixedMethod = null;
            }
            _quality.SelectedIndex = 1;
            // Skipping the first nine characters removes the "train-mf-" prefix, so
            // "train-mf-signed-v2" selects the protocol item tagged "signed-v2"; Single throws
            // unless exactly one item has that tag.
            if (MapSelectionId.StartsWith("train-mf-signed-", StringComparison.Ordinal))
                _mfProtocol.SelectedItem = _mfProtocol.Items.Cast<ComboBoxItem>().Single(x =>
                    x.Tag as string == MapSelectionId[9..]
                );
        }
        _trainSpacing.Visibility =
            algorithm is "train-per-bin" or "grid-api" ? Visibility.Visible : Visibility.Collapsed;
        _gridParameters.Visibility = ApiGridSelected
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Grid parameters stay visible but cannot be edited while a calculation is busy.
        _gridParameters.IsEnabled = !_busy;
        foreach (var key in new[] { "screenAlpha", "supportEvals" })
            Show(key, support);
        // The sigma field is always hidden here, although ReadOptions still reads it for
        // discrete-component methods.
        Show("sigma", false);
        Show("python", _engine.SelectedIndex == 1);
        foreach (var key in new[] { "siltLowRank", "siltSparse", "siltMu", "siltTolerance", "siltTrials" })
            Show(key, silt);
        RefreshMfProtocolControls();
        // signed-v2 applies to both MATLAB NNLS methods, while signed-v2.2 is only checked for the
        // historical TRAIn-MF method.
        bool signedV2 = matlabNnls && SignedV2Selected;
        bool signedV22 = algorithm == "train-mf-historical" && SignedV22Selected;
        _mfProtocol.Visibility = matlabNnls ? Visibility.Visible : Visibility.Collapsed;
        _mfAutoRank.Visibility = signedV2 ? Visibility.Visible : Visibility.Collapsed;
        _mfAutoPenalty.Visibility =
            signedV2 && algorithm == "mf-nnls256" ? Visibility.Visible : Visibility.Collapsed;
        Show("mfDiscrepancy", signedV2 && algorithm == "mf-nnls256");
        Show("rank", matlabNnls && !signedV22);
        // For revised MF-NNLS256, λS is shown only when automatic penalty is off, since
        // ReadOptions then uses 1e-3 instead of the field.
        Show(
            "lambdaS",
            matlabNnls && !signedV22 && (!signedV2 || algorithm == "mf-nnls256" && _mfAutoPenalty.IsChecked != true)
        );
        Show("lambdaA", matlabNnls && !signedV22 && (!signedV2 || algorithm == "mf-nnls256"));
        Show("starts", algorithm == "mf-nnls256");
        Show("termFac", algorithm is "train-mf-historical" or "train-per-bin" && !signedV22);
        Show("iterations", !support && !signedV22);
        _fast.Visibility =
            algorithm == "mf-nnls256" && !signedV2 ? Visibility.Visible : Visibility.Collapsed;
        _lcurve.Visibility = silt ? Visibility.Visible : Visibility.Collapsed;
        _noiseConfirmed.Visibility = Visibility.Collapsed;
        // Discrete-component methods run on a fixed D grid, so both limits are locked and set to
        // the same 0.1 to 15 that StandardTuning uses.
        bool fixedGrid = support;
        _fields["dMax"].IsEnabled = _fields["dMin"].IsEnabled = !fixedGrid;
        if (fixedGrid)
        {
            _fields["dMin"].Text = "0.1";
            _fields["dMax"].Text = "15";
        }
        // The base note is chosen by algorithm; the later checks for signed-v2, signed-v2.2 and a
        // missing protocol each overwrite it, so the last matching one wins.
        _methodNote.Text = algorithm switch
        {
            "rai-s" or "dome-s" => T(
                "Componentes discretos compartidos · orden automático 0–4 · Python local. Revise σ en Avanzado; un polímero ancho puede no ser una mezcla discreta.",
                "Shared discrete components · automatic order 0–4 · local Python. Review σ in Advanced; a broad polymer need not be a discrete mixture."
            ),
            "silt-dosy" => T(
                "Distribución conjunta en rejilla · MATLAB · low-rank + sparse. L-curve opcional en Avanzado; compruebe sensibilidad y convergencia.",
                "Joint grid distribution · MATLAB · low-rank + sparse. Optional L-curve in Advanced; check sensitivity and convergence."
            ),
            "silt-original" => T(
                "SILT original de Algoritmo_nuevo_2 · ADSpLRU, MATLAB sin Optimization Toolbox. Valores del script: λ1=0,05; λ2=0; μ=1. Escala global restaurada, sin normalizar cada pico. Detector de atenuaciones activo; parada histórica no certifica un óptimo global.",
                "Original SILT from Algoritmo_nuevo_2 · ADSpLRU, MATLAB without Optimization Toolbox. Script values: λ1=0.05; λ2=0; μ=1. Global amplitude restored; no per-peak normalization. Attenuation screening remains active; historical stopping is not a global-optimum certificate."
            ),
            "train-mf-historical" => T(
                "TRAIn-MF histórico · MATLAB. Resta mínimos y recorta negativos; exploratorio. termFac 1,02–1,05.",
                "Historical TRAIn-MF · MATLAB. Subtracts minima and clips negatives; exploratory. termFac 1.02–1.05."
            ),
            "train-per-bin" => T(
                "TRAIn por bin · mismo algoritmo y NNLS que el análisis por señal, sin restar mínimos. Compare con la misma rejilla, extracción y termFac (1,02–1,05). No impone factores compartidos ni cambia calibraciones.",
                "TRAIn per bin · same solver and NNLS as single-signal analysis, without minimum subtraction. Match grid, extraction and termFac (1.02–1.05) when comparing. No shared factors or calibration changes."
            ),
            "grid-api" => DiffusionAlgorithmCatalogue
                .MapChoices.Single(x => x.Id == MapSelectionId)
                .Description(UiText.Language),
            _ => T(
                "Distribuciones compartidas · MATLAB · señal real con signo · NNLS acelerado verificable. Equilibrado promedia 8 puntos; Completo conserva todos.",
                "Shared distributions · MATLAB · signed real signal · verifiable accelerated NNLS. Balanced averages 8 points; Full keeps all."
            ),
        };
        if (signedV2)
            _methodNote.Text =
                algorithm == "train-mf-historical"
                    ? T(
                        "TRAIn-MF revisado: factores compartidos sobre atenuaciones con signo; sin restar mínimos. termFac 1,02–1,05; no usa λS/λA. No equivale a TRAIn por bin.",
                        "Revised TRAIn-MF: shared factors fitted to signed attenuations; no minimum subtraction. termFac 1.02–1.05; λS/λA unused. Not equivalent to per-bin TRAIn."
                    )
                    : T(
                        "MF-NNLS256 revisado: misma factorización; λS automática o manual, control KKT completo. Rango y λ se eligen por los datos, no por una masa esperada. La búsqueda puede tardar más; puede cancelar.",
                        "Revised MF-NNLS256: same factorization; automatic or manual λS, full KKT checks. Rank and λ are data-driven, not chosen to match a mass. Search can take longer; cancellation is available."
                    );
        if (signedV22)
            _methodNote.Text = T(
                "TRAIn-MF signed-v2.2: modelo nulo y rango predictivo con filas reservadas; no especies. Estándar 2000 iteraciones interiores, σ desconocida. Sin σ independiente revisada la compatibilidad es desconocida y requiere revisión. Convergencia numérica, extremos y compatibilidad se muestran por separado. No usa λS/λA ni certifica KKT conjunto.",
                "TRAIn-MF signed-v2.2: null model and predictive rank with held-out rows; not species. Standard 2000 inner iterations, σ unknown. Without reviewed independent σ, compatibility is unknown and review is required. Numerical convergence, boundaries and compatibility are shown separately. λS/λA unused; no joint KKT certificate."
            );
        if (matlabNnls && _mfProtocol.SelectedItem == null)
            _methodNote.Text = T(
                "Seleccione un protocolo explícito antes de calcular. MF-NNLS256 sólo admite legacy-v1/signed-v2; no se sustituye signed-v2.2 silenciosamente.",
                "Select an explicit protocol before calculating. MF-NNLS256 supports only legacy-v1/signed-v2; signed-v2.2 is never silently replaced."
            );
        // Stores the untranslated base note in Tag so UpdateEngineNote always starts from it and
        // its replacements and suffixes do not pile up over repeated calls.
        _methodNote.Tag = _methodNote.Text;
        UpdateEngineNote();
        RefreshTuningStatus();
    }

    /// <summary>
    /// Rewrites the method note for the selected engine: index 0 is the native engine, index 1 the
    /// reference engine that also needs the Python path field.
    /// </summary>
    void UpdateEngineNote()
    {
        if (_refreshingLanguage)
            return;
        RefreshDosySupport();
        (_fields["python"].Parent as FrameworkElement)!.Visibility = _engine.SelectedIndex == 1
            ? Visibility.Visible
            : Visibility.Collapsed;
        string compatibility = _methodNote.Tag as string ?? "";
        // The longer phrases are replaced before the bare word MATLAB; in the other order "MATLAB
        // sin Optimization Toolbox" would become "C# sin Optimization Toolbox".
        _methodNote.Text =
            _engine.SelectedIndex == 0
                ? compatibility
                    .Replace("MATLAB sin Optimization Toolbox", "C# nativo")
                    .Replace("MATLAB without Optimization Toolbox", "native C#")
                    .Replace("MATLAB", "C#")
                    .Replace("Python local", "C# nativo")
                    .Replace("local Python", "native C#")
                    + T(
                        " Motor nativo: compruebe convergencia; optimizadores MF y discretos independientes de la referencia.",
                        " Native engine: check convergence; MF/discrete optimizers are independent of the reference."
                    )
                : compatibility;
        string algorithm = AlgorithmId;
        // Adds a warning when a signed-v2 MF protocol is paired with the reference engine.
        if (
            algorithm is "mf-nnls256" or "train-mf-historical"
            && SignedV2Selected
            && _engine.SelectedIndex == 1
        )
            _methodNote.Text += T(
                " Seleccione C# nativo: signed-v2 no está portado a MATLAB. Reproducción histórica conserva la versión de referencia.",
                " Select native C#: signed-v2 is not ported to MATLAB. Legacy replay retains the reference version."
            );
    }

    /// <summary>
    /// Clears the support preview and takes a new project snapshot for the selected source,
    /// updating the identity line and status text.
    /// </summary>
    void RefreshSource()
    {
        if (_refreshingLanguage)
            return;
        ClearDosySupportPreview();
        try
        {
            // The boolean tells the snapshot whether source index 1 is selected; a failure is
            // shown in the identity line instead of being thrown.
            AnalysisProject project = _vm.CreateDosySnapshot(_source.SelectedIndex == 1);
            _identity.Text =
                T("Para nuevo cálculo: ", "For a new calculation: ")
                + $"{project.Name} · {project.SampleName} · exp. {project.Sample.ExperimentExpression} · {project.Sample.DataRoot}";
            // When a result already exists, the message makes clear that the visible map is still
            // the saved one until a new calculation.
            _status.Text =
                Result == null
                    ? T(
                        "1. Revise el rango y exclusiones. 2. Calcule. 3. Cambie la escala sin repetir la inversión.",
                        "1. Review range and exclusions. 2. Calculate. 3. Switch scale without repeating inversion."
                    )
                    : T(
                        "La fuente cambió. El mapa visible sigue siendo el guardado; calcule para actualizarlo.",
                        "Source changed. The visible map is still the saved one; calculate to update."
                    );
        }
        catch (Exception exception)
        {
            _identity.Text = exception.Message;
        }
    }

    /// <summary>
    /// Accepts a decimal comma or point and exponent notation, so "0,05" and "5e-2" both give 0.05;
    /// unparseable text throws a FormatException from double.Parse.
    /// </summary>
    double Number(string field) =>
        double.Parse(
            _fields[field].Text.Trim().Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture
        );

    /// <summary>
    /// "700" and "700.0" both give 700, while "700.5" throws an ArgumentException naming the field;
    /// the checked cast throws OverflowException outside the int range.
    /// </summary>
    int Integer(string field)
    {
        double value = Number(field);
        if (value != Math.Truncate(value))
            throw new ArgumentException(field + ": integer required");
        return checked((int)value);
    }

    /// <summary>
    /// Parses the visible fields and controls into a DosyOptions object, reading only the settings
    /// that belong to the method family chosen by the IsSupport, IsSilt and IsIndependentTrain
    /// flags; any parse error propagates to the caller.
    /// </summary>
    public DosyOptions ReadOptions()
    {
        // Engine index 0 becomes "native" and anything else "reference"; range, grid size and
        // spectral binning are read for every algorithm.
        DosyOptions options = new()
        {
            Engine = _engine.SelectedIndex == 0 ? "native" : "reference",
            Algorithm = AlgorithmId,
            MinimumPpm = Number("ppmMin"),
            MaximumPpm = Number("ppmMax"),
            MinimumD = Number("dMin"),
            MaximumD = Number("dMax"),
            Bins = Integer("bins"),
            SpectralBinPoints = Integer("binPpm"),
            Exclusions =
                [.._fields["excluded"]
                    .Text.Split(
                        ';',
                        StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries
                    )
                    .Select(DosyExclusion.Parse)],
            SupportPolicy =
                _supportPreflight.IsChecked == true ? new InversionSupportPolicy() : null,
        };
        if (options.IsIndependentTrain && options.Engine == "native")
            options.TrainProtocol = "shared-signed-maxabs-v1";
        // Takes the protocol tag of the selected item, or the protocol from the signed-v2.2
        // snapshot when nothing is selected.
        options.MfProtocol =
            (_mfProtocol.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? _mfV22Snapshot.MfProtocol;
        if (options.IsIndependentTrain)
            options.TrainGridSpacing = _trainSpacing.SelectedItem as string ?? "log";
        if (options.IsSupport)
        {
            options.PythonExecutable = _fields["python"].Text;
            options.NoiseRelative = Number("sigma");
            options.SupportAlpha = Number("screenAlpha");
            options.SupportMaxEvaluations = Integer("supportEvals");
        }
        else
        {
            // For signed-v2.2 the iteration count and rank come from the snapshot, because
            // UpdateAlgorithm hides those fields for that protocol.
            options.MaxIterations = options.IsSignedV22Mf
                ? _mfV22Snapshot.MaxIterations
                : Integer("iterations");
            if (options.IsIndependentTrain)
                options.TermFac = Number("termFac");
            else if (options.IsSilt)
            {
                options.SiltLambdaLowRank = Number("siltLowRank");
                options.SiltLambdaSparse = Number("siltSparse");
                options.SiltMu = Number("siltMu");
                options.SiltTolerance = Number("siltTolerance");
                options.SiltAutoLambda = _lcurve.IsChecked == true;
                options.SiltLambdaTrials = Integer("siltTrials");
            }
            else if (ApiGridSelected)
            {
                options.ApiGridSettings = ApiGridDraft();
                options.TrainGridSpacing = _trainSpacing.SelectedItem as string ?? "log";
            }
            else
            {
                options.MfProtocol = SelectedMfProtocol;
                options.MfAutoRank = _mfAutoRank.IsChecked == true;
                options.MfAutoPenalty = _mfAutoPenalty.IsChecked == true;
                options.Rank = options.IsSignedV22Mf ? _mfV22Snapshot.Rank : Integer("rank");
                options.Starts = AlgorithmId == "mf-nnls256" ? Integer("starts") : 1;
                options.FastNnls = _fast.IsChecked == true;
                // Revised and signed-v2.2 historical TRAIn-MF set both penalties to zero, matching
                // the note that λS and λA are unused there.
                if ((options.IsRevisedMf || options.IsSignedV22Mf) && AlgorithmId == "train-mf-historical")
                    options.LambdaS = options.LambdaA = 0;
                else
                {
                    // With automatic penalty on, revised MF uses 1e-3 as the λS value written here
                    // instead of the λS field.
                    options.LambdaS =
                        options.IsRevisedMf && options.MfAutoPenalty
                            ? 1e-3
                            : Number("lambdaS");
                    options.LambdaA = Number("lambdaA");
                }
                if (options.IsRevisedMf && AlgorithmId == "mf-nnls256")
                    options.MfDiscrepancyFactor = Number("mfDiscrepancy");
                if (AlgorithmId == "train-mf-historical" && !options.IsSignedV22Mf)
                    options.TermFac = Number("termFac");
            }
        }
        // These are set for every method family after the branch-specific values.
        options.Attenuation = ReadAttenuationOptions();
        options.PythonExecutable = _fields["python"].Text;
        options.SeparateReferenceRegions = _separateReferences.IsChecked == true;
        // Runs after all fields are read, so the signed-v2.2 settings are applied on top of them.
        ApplyMfV22(options);
        if (_autoDosySupport.IsChecked == true)
        {
            // Automatic D range is allowed only when CanUseDosyAuto holds; otherwise the message
            // tells the user which combination to choose.
            if (!CanUseDosyAuto)
                throw new InvalidOperationException(
                    T(
                        "Desactive el intervalo automático o seleccione TRAIn por bin · nativo · log.",
                        "Turn off automatic D range or select per-bin TRAIn · native · log."
                    )
                );
            // Uses new default adaptive support options when no recipe was saved, otherwise the
            // result of AnalysisRunner.Clone on the saved recipe.
            options.AutomaticSupport =
                _savedAutoRecipe == null
                    ? new AdaptiveDiffusionSupportOptions()
                    : AnalysisRunner.Clone(_savedAutoRecipe);
        }
        // The returned options are the ones passed through
        // DiffusionAlgorithmCatalogue.WithGridGeometry, not the local object directly.
        return DiffusionAlgorithmCatalogue.WithGridGeometry(options);
    }

    /// <summary>
    /// Restores saved options by passing null as the second argument of RestoreRequestedOptions.
    /// </summary>
    void RestoreOptions(DosyOptions o) => RestoreRequestedOptions(o, null);
}
