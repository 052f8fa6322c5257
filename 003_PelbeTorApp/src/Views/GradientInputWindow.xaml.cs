/*
 * Dialog where the user enters one gradient amplitude or b-value per acquisition, in the
 * calibration profile's input mode. It is prefilled from the sample's earlier input when that
 * input used the same mode. Otherwise it lists every experiment number with an empty value.
 * Preview and Accept both check the input through ReadInput, which needs the confirmation box
 * ticked. Only a valid Accept sets AcceptedInput and closes the dialog with a true result.
 */
using PelbeTor.Core;
using System;
using System.Windows;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace PelbeTor.App.Views;
public partial class GradientInputWindow : Window
{
    private readonly SampleConfiguration _sample;
    private readonly CalibrationProfile _profile;
    private readonly IReadOnlyList<NumericExperimentInfo> _acquisitions;
    public GradientInput? AcceptedInput { get; private set; }
    public GradientInputWindow(SampleConfiguration sample, CalibrationProfile profile, IReadOnlyList<NumericExperimentInfo> acquisitions)
    {
        InitializeComponent(); _sample = sample; _profile = profile; _acquisitions = acquisitions;
        ContextLabel.Text = $"{sample.DataRoot}\nExp. {sample.ExperimentExpression} · {profile.Name} · {profile.AbsoluteInputMode}";
        ConventionLabel.Text = profile.AbsoluteInputMode == "bValues" ? ReferenceText.Pick("b ya incluye tiempos, forma y núcleo. No se vuelve a aplicar la calibración de gradiente.", "b already includes timing, waveform and nucleus. Gradient calibration is not applied again.") : ReferenceText.Pick("Introduzca la amplitud pico de la forma base, no RMS ni el área. En one-shot: g base, no g(1+α).", "Enter the peak amplitude of the base waveform, not RMS or area. For one-shot: base g, not g(1+α).");
        UnitSelector.ItemsSource = profile.AbsoluteInputMode == "bValues" ? new[]{"s/m²","s/mm²"} : new[]{"T/m","G/cm","G/mm","mT/m"};
        // Earlier input is reused only if its mode matches the profile's, because b-values and
        // gradient amplitudes are not interchangeable.
        var initial = sample.GradientInput is { } i && i.Mode == profile.AbsoluteInputMode ? i : null;
        UnitSelector.SelectedItem = initial?.Unit ?? (profile.AbsoluteInputMode == "bValues" ? "s/mm²" : "T/m");
        // Values are written round-trip with the invariant culture, one "experiment;value" pair
        // per line.
        ValuesBox.Text = initial is null ? string.Join(Environment.NewLine, acquisitions.Select(e => $"{e.Number};")) : string.Join(Environment.NewLine, initial.Points.Select(p => $"{p.ExperimentNumber};{p.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}"));
        SourceBox.Text = initial?.Source ?? "";
    }
    /// <summary>
    /// Any edit unticks the confirmation and clears feedback, so a changed input has to be reviewed
    /// again; the null checks cover events raised before the named controls exist.
    /// </summary>
    private void Edited(object sender, RoutedEventArgs e) { if (ReviewedBox is not null) ReviewedBox.IsChecked = false; if (Feedback is not null) Feedback.Text = ""; }
    private GradientInput ReadInput()
    {
        // Throwing lets both button handlers show the message in Feedback.
        if (ReviewedBox.IsChecked != true) throw new InvalidOperationException(ReferenceText.Pick("Revise y marque la confirmación.", "Review the input and tick the confirmation."));
        var input = new GradientInput { Mode = _profile.AbsoluteInputMode, Unit = UnitSelector.SelectedItem as string ?? "", DataRoot = _sample.DataRoot, Source = SourceBox.Text.Trim(), Points = GradientInput.Parse(ValuesBox.Text), ConfirmedUtc = DateTimeOffset.UtcNow };
        var b = input.ValidateAndGetB(_profile, _sample, _acquisitions);
        // b arrives in s/m², and dividing by one million shows it in s/mm²; for example, 1e9 s/m²
        // shows as 1000.
        Feedback.Text = string.Create(UiText.Culture, $"{b.Length} · b = {b.Min() / 1_000_000:G6} – {b.Max() / 1_000_000:G6} s/mm²");
        return input;
    }
    private void Preview_Click(object sender, RoutedEventArgs e) { try { ReadInput(); } catch (Exception ex) { Feedback.Text = ex.Message; } }
    /// <summary>
    /// DialogResult is set only after ReadInput succeeds, so a failure keeps the dialog open with
    /// the error shown.
    /// </summary>
    private void Accept_Click(object sender, RoutedEventArgs e) { try { AcceptedInput = ReadInput(); DialogResult = true; } catch (Exception ex) { Feedback.Text = ex.Message; } }
}
