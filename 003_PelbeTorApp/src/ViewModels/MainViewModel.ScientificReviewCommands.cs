/*
 * Withdraws scientific review applications by appending a new decision, and builds the notice text
 * shown above scientific results. Saved result and report snapshots can share the working project
 * object. Withdrawal therefore first gives any such snapshot its own clone, then appends the
 * decision to the working project, then rebuilds each snapshot's reviews for its own run. The
 * notice is computed on every read, so `RefreshScientificPresentation` is what pushes a new value
 * to bindings.
 */
namespace PelbeTor.App.ViewModels;

using PelbeTor.App.Infrastructure;
using PelbeTor.App.Services;
using PelbeTor.Core;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

public sealed partial class MainViewModel
{
    // Withdrawal never edits the original application. It appends a new
    // decision, so a previously shared historical value remains traceable.
    public void WithdrawScientificReviewApplication(string applicationId, string note)
    {
        // Rejected while busy.
        if (IsBusy) throw new InvalidOperationException("Wait for the current operation before withdrawing a scientific application.");
        // `SingleOrDefault` also throws if two applications share the id, so duplicate ids are
        // rejected as well as missing ones.
        var historical = _project.ScientificReviewApplications.SingleOrDefault(a => a.Id == applicationId) ??
            throw new InvalidOperationException("Scientific application not found.");
        // Ordinal comparison: the application must have been acquired under exactly the scientific
        // context that is open now.
        if (!string.Equals(historical.AcquisitionFingerprint, ScientificContextFingerprint, StringComparison.Ordinal))
            throw new InvalidOperationException("A historical application's current context is not open; reopen its context before withdrawing it.");
        // The decision is built from the current applications and reviews but is only appended to
        // the project at the `Add` call below.
        var withdrawal = PelbeTor.Core.ScientificReviewApplications.Withdraw(
            _project.ScientificReviewApplications, _project.ScientificReviews, applicationId, note);
        // Must run before the `Add` call. A result or report project that is the same object as
        // `_project` shares its application list and would otherwise change too.
        DetachScientificResultSnapshots();
        _project.ScientificReviewApplications.Add(withdrawal);
        // Rebuilds the reviews attached to the result and report snapshots from their own runs,
        // now that the list includes the withdrawal.
        AttachScientificApplicationsToCalculated();
        OnPropertyChanged(nameof(ScientificReviewApplications));
        MarkRecoveryDirty();
        SetScientificStatusDetail(
            "Aplicación retirada mediante una nueva decisión. La revisión y su historial se conservan.",
            "Application withdrawn through a new decision. The review and its history are retained.");
    }

    /// <summary>
    /// Replaces every snapshot that is reference-equal to the working project with a clone.
    /// Snapshots that are already separate objects are kept as they are.
    /// </summary>
    private void DetachScientificResultSnapshots()
    {
        if (ReferenceEquals(_project, _resultProject)) _resultProject = AnalysisRunner.Clone(_resultProject);
        _reportEntries = _reportEntries.Select(e => ReferenceEquals(e.Project, _project)
            ? e with { Project = AnalysisRunner.Clone(e.Project) }
            : e).ToArray();
    }

    private void AttachScientificApplicationsToCalculated()
    {
        // The result project is only rebuilt when both a result project and its run exist. Report
        // entries are always rebuilt, each from its own run.
        if (_resultProject is not null && _resultRun is not null)
            _resultProject = WithScientificReviewsForRun(_resultProject, _resultRun);
        _reportEntries = _reportEntries
            .Select(e => e with { Project = WithScientificReviewsForRun(e.Project, e.Run) })
            .ToArray();
    }

    public string ScientificResultNotice
    {
        get
        {
            // Spanish is chosen only when the language is exactly "es". Any other value gives
            // English.
            string L(string es, string en) => UiText.Language == "es" ? es : en;
            // With no results there is no notice at all.
            if (_results is null) return "";
            // Counts summary rows that `ScientificResultPolicy.Eligible` rejects. Any such row
            // switches the base text from the apparent-mass note to the review-required warning.
            int unmass = _results.Summary.Rows.Count(r => !ScientificResultPolicy.Eligible(r));
            string n = unmass > 0
                ? L($"Revisión necesaria: {unmass} señales sin masa/dispersidad utilizable. Se conservan sus atenuaciones y diagnósticos.",
                    $"Review required: {unmass} signals have no usable mass/dispersity. Attenuations and diagnostics are retained.")
                : L("Masas aparentes: Mw es un momento de la distribución, no M del ajuste monoexponencial. Revise el tipo de respuesta de cada señal.",
                    "Apparent masses: Mw is a distribution moment, not M from the mono-exponential fit. Review the response type of each signal.");
            // A reminder, kept inside the same notice text: signal roles and the internal reference status.
            int unreviewed = _results.Summary.Rows.Count(r =>
                r.GetValueOrDefault("ResinSignalRole", "unreviewed") == "unreviewed");
            // The internal-reference note goes in front. The soluble-fraction sentence and the
            // unreviewed count go after it. For example, with 2 unreviewed rows and none
            // ineligible, the notice reads: reference note, Mw note, soluble-fraction sentence,
            // then " 2 signals with unreviewed roles."
            n = InternalReferenceStatus.Note(
                    InternalReferenceStatus.Applied(_results.Calibration.Rows.FirstOrDefault(), _resultProject?.Sample), UiText.Language) + " " + n;
            n += L(" Fracción soluble de la resina; diluyentes, aditivos e impurezas se resumen por separado.",
                    " Soluble resin fraction; diluents, additives and impurities are summarized separately.");
            if (unreviewed > 0)
                n += L($" {unreviewed} señales con papel sin revisar.", $" {unreviewed} signals with unreviewed roles.");
            // The prefixes are exclusive in this order: measured-control, then a saved joint
            // revision (detected by a "ConvectionState" calibration column), then a configuration
            // mismatch. The first two return early, so the mismatch prefix appears only when
            // neither applies.
            if (HasControlMolecularResult)
                return L("Tabla de la medida control. La barra superior conserva la adquisición original para su trazabilidad; sus resultados no se mezclan. ",
                    "Measured-control table. The top bar retains the original acquisition for traceability; results are not pooled. ") + n;
            if (_results.Calibration.Columns.Contains("ConvectionState"))
                return L("Revisión conjunta condicional guardada, independiente de la edición por rampa. Consulte su diagnóstico y parámetros; no mezcle sus resultados con los originales. ",
                    "Saved conditional joint revision, separate from ramp editing. Consult its diagnosis and parameters; do not pool its results with originals. ") + n;
            if (_resultProject is not null)
            {
                // Builds the configuration key from the live Peaks and References collections
                // rather than the project's own lists. Edits that are not yet synced into the
                // sample still count as a mismatch against the saved result.
                var snap = ScientificHelpEngine.Snapshot(_project.Sample);
                snap.Peaks = Peaks.Select(ScientificHelpEngine.Snapshot).ToList();
                snap.References = References.Select(ScientificHelpEngine.Snapshot).ToList();
                if (ScientificHelpEngine.ConfigurationKey(snap, Settings!) !=
                    ScientificHelpEngine.ConfigurationKey(_resultProject.Sample, _resultProject.Settings))
                    n = L("Mostrando un resultado guardado distinto de la configuración que está editando. Recalcule para aplicar los cambios. ",
                        "Showing a saved result different from the configuration being edited. Recalculate to apply changes. ") + n;
            }
            return n;
        }
    }

    /// <summary>
    /// The notice has no backing field, so this call raises its change notification after outside
    /// state changes.
    /// </summary>
    public void RefreshScientificPresentation()
    {
        OnPropertyChanged(nameof(ScientificResultNotice));
    }
}
