using System.Globalization;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.App.Views;

// Members the first-commit ConvectionWindow files call but no file declared.
public partial class ConvectionWindow
{
    /// <summary>One item of the guide's requirement list: label, explanation, button text, the action code
    /// GuideRequirement_Click switches on, whether it needs experiment or the app can prepare it, and its card colour.</summary>
    public sealed partial record GuidedRequirement(string Label, string Detail, string Action, string Code, string Origin, string Background);

    public sealed partial record RevisionMetric
    {
        public string Name => Property;
        public string Meaning => throw new NotImplementedException();
        public string Standard => throw new NotImplementedException();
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
    private static double AbsolutePpm(TextBox box)
        => double.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
}
