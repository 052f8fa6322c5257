using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Visual threshold of the DOSY map: the slider only changes what is drawn and framed, never the
/// projection or its statistics. The window may hand in its own slider (so it keeps its name and
/// handlers); otherwise the control owns one.
/// </summary>
public sealed class VisualThresholdControl : UserControl
{
    readonly TextBlock _label = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    readonly TextBlock _value = new() { VerticalAlignment = VerticalAlignment.Center, Width = 56, TextAlignment = TextAlignment.Right };

    public Slider Slider { get; }

    public VisualThresholdControl() : this(new Slider { Value = .02 }) { }

    public VisualThresholdControl(Slider slider)
    {
        Slider = slider ?? throw new ArgumentNullException(nameof(slider));
        // A relative threshold: 0 shows everything, 0.5 only the upper half of the intensity.
        if (Slider.Maximum > .5 || Slider.Maximum <= 0) Slider.Maximum = .5;
        Slider.Minimum = 0; Slider.SmallChange = .005; Slider.LargeChange = .05; Slider.VerticalAlignment = VerticalAlignment.Center;
        var row = new DockPanel();
        DockPanel.SetDock(_label, Dock.Left); DockPanel.SetDock(_value, Dock.Right);
        row.Children.Add(_label); row.Children.Add(_value); row.Children.Add(Slider);
        Content = row;
        Slider.ValueChanged += (_, _) => ShowValue();
        RefreshLanguage();
    }

    void ShowValue() => _value.Text = Slider.Value.ToString("P1", UiText.Culture);

    public void RefreshLanguage() { _label.Text = UiText.L("Umbral visual", "Visual threshold"); ShowValue(); }
}

/// <summary>
/// Editor of the signed-v2.2 TRAIn-MF settings of <see cref="DosyOptions"/>: the named numeric
/// parameters (MfV22), the σ source and its independent review, and the noise model. It edits a copy;
/// <see cref="Apply"/> writes it back and throws on a value that is not a finite number.
/// </summary>
public sealed class TrainMfV22Editor : UserControl
{
    readonly StackPanel _rows = new();
    readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
    readonly TextBlock _sigmaLabel = new(), _noiseLabel = new();
    readonly TextBox _sigmaSource = new() { Margin = new Thickness(0, 2, 0, 4) }, _noiseModel = new() { Margin = new Thickness(0, 2, 0, 4) };
    readonly CheckBox _sigmaReviewed = new() { Margin = new Thickness(0, 2, 0, 4) };
    readonly List<(string Key, TextBox Box)> _parameters = [];
    bool _restoring;

    public event EventHandler? Edited;

    public TrainMfV22Editor()
    {
        var panel = new StackPanel();
        panel.Children.Add(_title); panel.Children.Add(_rows);
        panel.Children.Add(_sigmaLabel); panel.Children.Add(_sigmaSource); panel.Children.Add(_sigmaReviewed);
        panel.Children.Add(_noiseLabel); panel.Children.Add(_noiseModel);
        Content = panel;
        _sigmaSource.TextChanged += (_, _) => Changed(); _noiseModel.TextChanged += (_, _) => Changed();
        _sigmaReviewed.Click += (_, _) => Changed();
        RefreshLanguage();
    }

    void Changed() { if (!_restoring) Edited?.Invoke(this, EventArgs.Empty); }

    /// <summary>Shows the options' own values; nothing is written until <see cref="Apply"/>.</summary>
    public void Restore(DosyOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _restoring = true;
        try
        {
            _rows.Children.Clear(); _parameters.Clear();
            foreach (var (key, value) in (options.MfV22 ?? new Dictionary<string, double>()).OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                var box = new TextBox { Text = value.ToString("R", CultureInfo.InvariantCulture), Width = 120 };
                box.TextChanged += (_, _) => Changed();
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
                DockPanel.SetDock(box, Dock.Right); row.Children.Add(box); row.Children.Add(new TextBlock { Text = key, VerticalAlignment = VerticalAlignment.Center });
                _rows.Children.Add(row); _parameters.Add((key, box));
            }
            _sigmaSource.Text = options.MfV22SigmaSource; _sigmaReviewed.IsChecked = options.MfV22SigmaIndependentReviewed; _noiseModel.Text = options.MfV22NoiseModel;
        }
        finally { _restoring = false; }
    }

    /// <summary>All values are parsed before anything is written, so a bad entry leaves the options untouched.</summary>
    public void Apply(DosyOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (key, box) in _parameters)
        {
            var value = double.Parse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (!double.IsFinite(value)) throw new ArgumentException(UiText.L($"Valor no finito para {key}.", $"Non-finite value for {key}."));
            values[key] = value;
        }
        options.MfV22 = _parameters.Count == 0 && options.MfV22 is null ? null : values;
        options.MfV22SigmaSource = string.IsNullOrWhiteSpace(_sigmaSource.Text) ? "unknown" : _sigmaSource.Text.Trim();
        options.MfV22SigmaIndependentReviewed = _sigmaReviewed.IsChecked == true;
        options.MfV22NoiseModel = _noiseModel.Text.Trim();
    }

    /// <summary>
    /// Shows the defaults of a fresh recipe. No signed-v2.2 parameter set is defined in Core or 002,
    /// so the defaults are those of <see cref="DosyOptions"/>: no named parameters, σ source "unknown",
    /// not reviewed, no noise model. Like <see cref="Restore"/>, nothing is written until Apply.
    /// </summary>
    public void RestoreAlgorithmDefaults() => Restore(new DosyOptions());

    public void RefreshLanguage()
    {
        _title.Text = UiText.L("TRAIn-MF signed-v2.2 · parámetros", "TRAIn-MF signed-v2.2 · parameters");
        _sigmaLabel.Text = UiText.L("Origen de σ", "σ source");
        _sigmaReviewed.Content = UiText.L("σ independiente revisada", "Independent σ reviewed");
        _noiseLabel.Text = UiText.L("Modelo de ruido", "Noise model");
    }
}

/// <summary>Texts shared with the enhanced DOSY view.</summary>
public static class EnhancedDosyWindow
{
    /// <summary>1H reference position in ppm with at least three decimals; a non-finite value reads "—".</summary>
    public static string HydrogenReferenceText(double referencePpm, int minimumDecimals) =>
        double.IsFinite(referencePpm) ? referencePpm.ToString("F" + Math.Max(3, minimumDecimals), CultureInfo.InvariantCulture) + " ppm" : "—";
}
