namespace PelbeTor.Core;

/// <summary>Requirements a conditional flow inversion must meet before it may start.</summary>
public static class FlowReviewReadiness
{
    static string L(string language, string es, string en) => language == "en" ? en : es;

    /// <summary>
    /// Lists every unmet requirement (empty when ready). It only gates the start: the inversion
    /// still has to pass its own validation afterwards.
    /// </summary>
    public static string[] Check(FlowAudit audit, FlowDiagnosis diagnosis, FlowModelFit? model, string note, double minD, double maxD, int bins, bool contextMatches, string language)
    {
        var blocks = new List<string>();
        if (!contextMatches) blocks.Add(L(language, "Las selecciones han cambiado desde el diagnóstico. Vuelva a analizar.", "Selections changed since the diagnosis. Analyze again."));
        if (audit.Schema != FlowAudit.CurrentSchema) blocks.Add(L(language, "Diagnóstico histórico: vuelva a analizar para actualizar ruido y modelos.", "Historical diagnosis: analyze again to update noise and models."));
        if (diagnosis.Input.IsReference) blocks.Add(L(language, "Seleccione una señal de muestra, no una referencia interna.", "Select a sample signal, not an internal standard."));
        if (diagnosis.Detection?.NoCorrectionIndicated == true) blocks.Add(L(language, "No se indica corrección por convección para esta señal.", "Convection correction is not indicated for this signal."));
        if (audit.Study.Request.Encoding is null || diagnosis.Input.Ramps.Any(r => !r.MomentVerified))
            blocks.Add(L(language, "Faltan momentos de gradiente revisados para todas las rampas.", "Reviewed gradient moments are missing for some ramps."));
        if (diagnosis.Reasons.Contains("random_noise_not_verified")) blocks.Add(L(language, "El ruido no está verificado como aleatorio e independiente.", "Noise is not verified as random and independent."));
        var s = audit.Study.Request.Settings;
        if (s.InversionEngine != "native" || !InversionSettings.UsesTrain(s) || s.AlphaMode != "manual")
            blocks.Add(L(language, "La inversión condicional requiere TRAIn nativo en modo manual.", "Conditional inversion requires native TRAIn in manual mode."));
        if (model is null) blocks.Add(L(language, "Elija un modelo de flujo ajustado.", "Choose a fitted flow model."));
        else if (!model.Converged || model.Excluded || model.AtBoundary || !model.ResidualOk)
            blocks.Add(L(language, "El modelo elegido no converge, está excluido, en un límite o con residuos no aceptables.", "The chosen model did not converge, is excluded, at a bound or has unacceptable residuals."));
        if (!double.IsFinite(minD) || !double.IsFinite(maxD) || minD <= 0 || maxD <= minD)
            blocks.Add(L(language, "La rejilla de D necesita 0 < Dmin < Dmax.", "The D grid needs 0 < Dmin < Dmax."));
        if (bins < 2) blocks.Add(L(language, "La rejilla necesita al menos 2 intervalos.", "The grid needs at least 2 bins."));
        // The same 15-character rule as the control note: a justification, not a signature.
        if ((note ?? "").Trim().Length < 15) blocks.Add(L(language, "Escriba una justificación de al menos 15 caracteres.", "Write a review note of at least 15 characters."));
        return blocks.ToArray();
    }
}

/// <summary>A diagnosis accepted into a project: where it was saved and its conclusions.</summary>
public sealed record FlowReviewRecord(string Root, string Folder, string ConfigurationKey, string Schema, DateTimeOffset CreatedUtc, string[] ExperimentExpressions, FlowConclusion[] Conclusions)
{
    public static FlowReviewRecord From(FlowAudit audit, string folder) => new(
        audit.Study.Request.DataRoot, folder ?? "", audit.Study.ConfigurationKey, audit.Schema, audit.CreatedUtc,
        audit.Study.Request.Samples.Select(s => s.ExperimentExpression).ToArray(),
        audit.Diagnoses.Select(FlowConclusion.From).ToArray());

    /// <summary>A review covers a project when it read the same acquisition and included the project's ramp.</summary>
    public bool Matches(AnalysisProject project)
        => ControlDiffusionService.SameRoot(Root, project.Sample.DataRoot) && ExperimentExpressions.Contains(project.Sample.ExperimentExpression);
}

/// <summary>Convection evidence gathered for results and reports.</summary>
public static class ConvectionReporting
{
    static string L(string language, string es, string en) => language == "en" ? en : es;

    /// <summary>
    /// The newest matching review of each entry's project gives the conclusions; one conclusion is
    /// kept per (signal, ppm), newest first.
    /// </summary>
    public static FlowConclusion[] Screen(IEnumerable<BatchReportEntry> entries)
        => entries.SelectMany(e => e.Project.ConvectionReviews.Where(r => r.Matches(e.Project)).OrderByDescending(r => r.CreatedUtc).Take(1))
            .OrderByDescending(r => r.CreatedUtc)
            .SelectMany(r => r.Conclusions)
            .DistinctBy(c => (c.Signal, c.Ppm))
            .ToArray();

    /// <summary>The convection paragraph of a result: its screening and any control-based origin. Empty when there is none.</summary>
    public static string Text(AnalysisProject project, ResultBundle? results, string language)
    {
        var lines = new List<string>();
        var screening = project.FlowScreening?.ToArray() ?? [];
        if (screening.Length > 0)
        {
            lines.Add(L(language, "Convección (diagnóstico separado; los resultados no se corrigen):", "Convection (separate diagnosis; results are not corrected):"));
            lines.AddRange(screening.Select(c => "· " + c.Text(language)));
        }
        var control = ControlDiffusionService.ProjectText(project, language);
        if (control.Length > 0) lines.Add(control);
        return string.Join("\n", lines);
    }
}
