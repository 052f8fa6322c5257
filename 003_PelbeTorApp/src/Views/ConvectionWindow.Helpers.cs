using System.Globalization;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.App.Views;

public partial class ConvectionWindow
{
    /// <summary>One item of the guide's requirement list: label, explanation, button text, the action code
    /// GuideRequirement_Click switches on, whether it needs experiment or the app can prepare it, and its card colour.</summary>
    public sealed partial record GuidedRequirement(string Label, string Detail, string Action, string Code, string Origin, string Background);

    public sealed partial record RevisionMetric
    {
        public string Name => Property;
        /// <summary>What the row's summary column (ShowRevision's pairs) states, told by its display name in either language.</summary>
        public string Meaning => Property switch
        {
            var p when p.StartsWith("D ", StringComparison.Ordinal) => UiText.L("Difusión observada media de la componente seleccionada.", "Mean observed diffusion of the selected component."),
            var p when p.StartsWith("Rh", StringComparison.Ordinal) => UiText.L("Radio hidrodinámico medio (Stokes-Einstein a partir de D).", "Mean hydrodynamic radius (Stokes-Einstein from D)."),
            var p when p.StartsWith("MWav", StringComparison.Ordinal) => UiText.L("Masa molecular media según la calibración molecular.", "Average molecular weight under the molecular calibration."),
            var p when p.StartsWith("MWpico", StringComparison.Ordinal) || p.StartsWith("MWpeak", StringComparison.Ordinal) => UiText.L("Masa molecular del máximo de la distribución.", "Molecular weight at the distribution maximum."),
            "Đ" => UiText.L("Dispersidad (PDI) de la distribución de masas.", "Dispersity (PDI) of the mass distribution."),
            var p when p.StartsWith("σ", StringComparison.Ordinal) => UiText.L("Anchura σ de la distribución de masas según el criterio indicado.", "Width σ of the mass distribution under the stated criterion."),
            _ => throw new InvalidOperationException("Unknown revision metric: " + Property),
        };
        /// <summary>The standing of every metric of a flow revision: conditional on the chosen flow model.</summary>
        public string Standard => UiText.L("Condicional al modelo de flujo, no es un valor validado.", "Conditional on the flow model, not a validated value.");
    }

    /// <summary>Shows one guide step: its title, explanation and the primary action (id read by GuidePrimary_Click, label on the button).</summary>
    private void Advance(string title, string explanation, string actionId, string actionLabel)
    {
        GuideTitle.Text = title;
        GuideExplanation.Text = explanation;
        GuideActionId = actionId;
        GuidePrimary.Content = actionLabel;
    }

    /// <summary>True when the box holds exactly the standard setting (decimal comma or point accepted, as Number reads it).</summary>
    private static bool IsStandard(TextBox box, double standard)
        => double.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
           && Math.Abs(value - standard) <= 1e-12 * Math.Max(1, Math.Abs(standard));

    /// <summary>
    /// A D limit as typed, read like Number but without throwing: ReviewBlocks must list what is wrong,
    /// so an unreadable value becomes NaN and FlowReviewReadiness judges it.
    /// </summary>
    private static double NumberOrNaN(TextBox box)
        => double.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
}
