/*
 * Builds the advice snapshot for the convection window from what the window currently shows. The
 * single method checks state in a fixed order: the busy check, then guided mode, the control tab,
 * the research tab, a missing analysis or selection, the revision tab with a loaded folder, and
 * finally the default diagnosis view. The first case that matches returns. Every snapshot carries
 * the id "convection", a context line, a headline, a body and the same filtered guidance
 * documents. All cases except the busy one also set a NextStep.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.App.Controls;

namespace PelbeTor.App.Views;

public partial class ConvectionWindow : Window
{
    /// <summary>
    /// Because of the order, guided mode wins over any selected tab. The control and research tabs
    /// are answered even when no audit exists.
    /// </summary>
    public SecondaryAdviceSnapshot BeatrixContext()
    {
        // The header text of the selected tab, or empty when no tab is selected or its header is
        // null. It is reused in most context lines.
        var section = (Tabs.SelectedItem as TabItem)?.Header?.ToString() ?? "";
        // Only the guidance documents with id "convection" or "validity" are kept, in the current
        // UI language. The same array goes into every snapshot.
        var documents = ConvectionGuidance.Documents(UiText.Language).Where(document => document.Id == "convection" || document.Id == "validity").ToArray();
        // This returns before any control is read, with empty headline and body. It is the only
        // return whose first flag is true.
        if (_cancel != null || WindowActivity.IsBusy(this))
            return new SecondaryAdviceSnapshot("convection", section, "", "", documents, true, true);
        if (IsGuided)
        {
            // This runs before any guide control is read, so the snapshot takes whatever state
            // RefreshGuide leaves in those controls.
            RefreshGuide();
            // The diagnosis card and the error text are included only when visible, but the
            // newline after the error slot is always added. Requirements are listed only during a
            // physical review, one "Label: Detail" line each, for example "Noise: missing". A null
            // ItemsSource gives no lines.
            return new SecondaryAdviceSnapshot(
                "convection",
                $"guide · {GuideActionId} · {(SignalBox.SelectedItem as FlowDiagnosis)?.Input.Label}",
                GuideTitle.Text,
                (GuideDiagnosisCard.Visibility == Visibility.Visible
                    ? $"{GuideDiagnosisTitle.Text}\n{GuideDiagnosisExplanation.Text}\n"
                    : "") + GuideExplanation.Text + "\n" + GuideValue.Text + "\n" + GuideOrigin.Text + "\n" + (GuideError.Visibility == Visibility.Visible ? GuideError.Text : "") + "\n" + (_guidePhysicalReview
                    ? string.Join("\n", ((IEnumerable<GuidedRequirement>)GuideRequirements.ItemsSource ?? Array.Empty<GuidedRequirement>()).Select(r => $"{r.Label}: {r.Detail}"))
                    : ""),
                documents,
                false,
                true)
            {
                // The next step is the primary guide button's caption.
                NextStep = GuidePrimary.Content?.ToString() ?? ""
            };
        }
        // The context ends with the linked folder, which is blank when there is no control link.
        if (Tabs.SelectedItem == ControlTab)
        {
            return new SecondaryAdviceSnapshot(
                "convection",
                $"{section} · {_controlLink?.Folder}",
                L("D procedente de una medida control, no corrección autónoma de convección.", "D from a control measurement, not autonomous convection correction."),
                $"{ControlScopeText.Text}\n{ControlResultText.Text}\n" + string.Join("\n", ControlIssues().Select(issue => issue.Text)),
                documents,
                false,
                true)
            {
                // A linked control gives the fixed usage warning. Without a link, the first
                // control issue is shown, or the ready message when there are none.
                NextStep = _controlLink != null
                    ? L("Use este D como resultado separado. No transfiera un factor a masas o distribuciones ni retire bloqueos físicos.", "Use this D as a separate result. Do not transfer a factor to masses or distributions or remove physical gates.")
                    : ControlIssues().FirstOrDefault()?.Text ?? L("Preparado para calcular D y comprobar estabilidad en el control.", "Ready to calculate D and check control stability.")
            };
        }
        // The body repeats the summary, then adds the limits and the grid review. The next step
        // comes from the selected diagnosis, or from a prompt when none is selected.
        if (Tabs.SelectedItem == ResearchTab)
        {
            return new SecondaryAdviceSnapshot(
                "convection",
                $"{(SignalBox.SelectedItem as FlowDiagnosis)?.Input.Label} · {section} · {(ComplexModelBox.SelectedItem as ComplexChoice)?.Display} · {(ComplexRampBox.SelectedItem as FlowRamp)?.Id}",
                ComplexSummaryText.Text,
                ComplexSummaryText.Text + "\n" + ComplexLimitsText.Text + "\n" + GridReviewText.Text,
                documents,
                false,
                true)
            {
                NextStep = SignalBox.SelectedItem is FlowDiagnosis complex
                    ? FlowConclusion.From(complex).Recommendation(UiText.Language)
                    : L("Analice o cargue una revisión. Para la malla se necesitan medidas físicas, no la plantilla de diseño.", "Analyze or load a review. A grid requires physical measurements, not a design template.")
            };
        }
        // Every path below needs both an audit and a FlowDiagnosis selection. Without them, the
        // headline shows the first source issue or a prompt to analyze.
        if (_audit == null || SignalBox.SelectedItem is not FlowDiagnosis selection) return new SecondaryAdviceSnapshot(
            "convection",
            section,
            SourceIssues().FirstOrDefault()?.Text ?? L("Analice o cargue una revisión para que pueda explicar sus señales y bloqueos.", "Analyze or load a review so I can explain its signals and gates."),
            "",
            documents,
            false,
            true);

        if (Tabs.SelectedItem == RevisionTab && !string.IsNullOrEmpty(_revisionFolder))
        {
            var currentLink = false;
            // The link counts as current only when the key built from the current input, using the
            // audit's half width and encoding, equals the audit's stored configuration key. Any
            // exception leaves it false.
            try { currentLink = ConvectionDataService.Key(CurrentInput(_audit.Study.Request.HalfWidthPpm, _audit.Study.Request.Encoding)) == _audit.Study.ConfigurationKey; }
            catch { /* current analysis remains authoritative */ }
            // Activation is discouraged when the key does not match or the apply button is
            // disabled.
            var instruction = !currentLink || !ApplyResultButton.IsEnabled
                ? L("Esta revisión no se puede activar en el contexto actual. Compruebe las selecciones y cargue o recalcule la revisión correspondiente; no fuerce una revisión histórica.", "This revision cannot be activated in the current context. Check selections and load or recalculate the matching revision; do not force a historical review.")
                : L("Pulse Usar esta señal corregida en Resultados finales. Es una activación explícita de la revisión calculada; conserva los originales y no mezcla las rampas como réplicas.", "Select Use this corrected signal in Final results. This explicitly activates the calculated revision, preserves originals and does not pool ramps as replicates.");
            // An ItemsSource that is not a RevisionMetric sequence is treated as empty.
            IEnumerable<RevisionMetric> metrics = RevisionGrid.ItemsSource as IEnumerable<RevisionMetric> ?? Array.Empty<RevisionMetric>();
            return new SecondaryAdviceSnapshot(
                "convection",
                $"{_revisionFolder} · {section}",
                L("Distribución corregida calculada · revisión condicional, no masa absoluta validada.", "Corrected distribution calculated · conditional revision, not validated absolute mass."),
                RevisionNote.Text + "\n" + string.Join("\n", metrics.Select(metric => $"{metric.Name}: {metric.Value}. {metric.Meaning} {metric.Standard}")) + "\n" + instruction,
                documents,
                false,
                true)
            {
                // The same instruction ends the body and is also the next step.
                NextStep = instruction
            };
        }
        var conclusion = FlowConclusion.From(selection);
        var display = (ModelBox.SelectedItem as ModelChoice)?.Display ?? "";
        // The ppm value keeps at most four decimals in the UI culture. For example, 4.123456
        // becomes "4.1235".
        var context = $"{selection.Input.Label} · {selection.Input.Ppm.ToString("0.####", UiText.Culture)} ppm · {section}";
        var blocks = ReviewBlocks();
        // On the expert tab the pending blocks are counted, so 2 blocks give "Correction has 2
        // pending requirements." followed by the export advice. The revision branch is reached
        // only when no revision folder is loaded.
        var explanation = ReferenceEquals(Tabs.SelectedItem, ExpertTab)
            ? L("La corrección tiene ", "Correction has ") + blocks.Length + L(" requisitos pendientes. ", " pending requirements. ") + (blocks.Length == 0 ? L("Puede iniciar la comprobación de distribución; aún no es una masa validada.", "You can start distribution checks; this is not yet a validated mass.") : L("Puede exportar el diagnóstico sin corregir; escribir una nota no valida ruido ni momentos físicos.", "You can export the uncorrected diagnosis; typing a note does not validate noise or physical moments."))
            : ReferenceEquals(Tabs.SelectedItem, ComparisonTab)
            ? L("Puntos: ecos reales con signo. Líneas: ajuste condicional, no corrección aprobada. Los lóbulos por sí solos no identifican convección.", "Points: signed real echoes. Lines: conditional fit, not approved correction. Lobes alone do not identify convection.")
            : ReferenceEquals(Tabs.SelectedItem, RevisionTab) ? RevisionNote.Text
            : conclusion.Title(UiText.Language) + ". " + conclusion.Recommendation(UiText.Language);
        // The audit timestamp uses the round-trip "O" format, and each review block gets its own
        // line. On the expert tab the typed range, bins and note are appended as unapplied drafts.
        return new SecondaryAdviceSnapshot(
            "convection",
            context,
            explanation,
            $"Revisión / Review: {_audit.CreatedUtc:O}\n{conclusion.Text(UiText.Language)}\n{L("Modelo visible: ", "Displayed model: ")}{display}\n{L("Rampa visible: ", "Displayed ramp: ")}{(RampBox.SelectedItem as FlowRamp)?.Id}\n{string.Join("\n", blocks)}" + (ReferenceEquals(Tabs.SelectedItem, ExpertTab)
                ? $"\n{L("Parámetros escritos (borrador, no aplicados): ", "Entered parameters (draft, not applied): ")}Dmin={MinD.Text}; Dmax={MaxD.Text}; bins={BinsBox.Text}\n{L("Nota del usuario (no aprobación): ", "User note (not approval): ")}{ReviewBox.Text}"
                : ""),
            documents,
            false,
            true)
        {
            NextStep = conclusion.Recommendation(UiText.Language)
        };
    }
}
