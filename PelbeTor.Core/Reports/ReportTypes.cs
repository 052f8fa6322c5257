using System.IO;
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>Which results a report covers.</summary>
public enum ReportScope { SingleRamp, ConditionalRevision, Aggregate, ResinSummary, Batch }

/// <summary>How the report's DOSY/MwOSY maps are drawn and where their figures come from ("automatic" or the user's "selected" figure).</summary>
public sealed record ReportMapOptions
{
    public string Mode { get; init; } = "DOSY";
    public string Source { get; init; } = "automatic";
}

/// <summary>A map family figure prepared for a report: sample group key, figure kind, figure id and label.</summary>
public sealed record ReportMapPreparation(string Key, string Kind, string SourceId, string Label);

/// <summary>The MwOSY figure prepared for one report entry: cache key, calibration mode and figure id.</summary>
public sealed record MwosyReportPreparation(string Key, string Mode, string SourceId);

/// <summary>A CSV result table: column order plus rows keyed by column name.</summary>
public sealed record CsvTable(IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyDictionary<string, string>> Rows)
{
    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// The column as numbers (invariant culture); a blank or non-numeric cell is NaN so rows keep
    /// their positions. A column the table does not have is an error, not an empty series.
    /// </summary>
    public double[] GetNumericColumn(string column)
    {
        if (!Columns.Contains(column)) throw new InvalidDataException(UiText.L($"La tabla no tiene la columna «{column}».", $"The table has no column '{column}'."));
        return [.. Rows.Select(row => row.TryGetValue(column, out var text)
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : double.NaN)];
    }
}

/// <summary>Prepares (or verifies the stored) MwOSY figure of one report entry.</summary>
public interface IMwosyReportFigureProvider
{
    Task<MwosyReportPreparation> PrepareAsync(BatchReportEntry entry, string language, IProgress<string>? progress, CancellationToken ct);
}

/// <summary>Prepares one map-family figure per sample group of a report.</summary>
public interface IReportMapFigureProvider
{
    Task<ReportMapPreparation[]> PrepareReportMapsAsync(IReadOnlyList<BatchReportEntry> entries, ReportMapOptions options, string language, string folder, IProgress<string>? progress, CancellationToken ct);
}

/// <summary>Writes the PDF report of a set of entries.</summary>
public sealed class ReportExportService(IMwosyReportFigureProvider provider)
{
    public IMwosyReportFigureProvider Provider { get; } = provider;
    /// <summary>Writes the report under <paramref name="root"/> and returns the PDF path.</summary>
    public async Task<string> ExportAsync(string title, IReadOnlyList<BatchReportEntry> entries, ReportScope scope, string language, string root,
        CancellationToken ct = default, IProgress<string>? progress = null, ReportMapOptions? options = null)
    {
        if (entries.Count == 0) throw new InvalidOperationException(UiText.L("El informe no tiene resultados.", "The report has no results."));
        options ??= new ReportMapOptions();
        bool es = language == "es";
        string T(string spanish, string english) => es ? spanish : english;
        var culture = UiText.CultureFor(language);
        using var pdf = new ReportPdf(title);
        pdf.Paragraph(T("Alcance: ", "Scope: ") + scope + " · " + T("generado ", "generated ") + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture)
            + " · " + T("figuras: ", "figures: ") + options.Source);
        string[] columns = ["PeakLabel", "AverageObservedDiffusion_1e9m2s", "AverageHydrodynamicRadiusAngstrom", "WeightAverageMolecularWeightDa", "PDI"];
        for (int index = 0; index < entries.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = entries[index];
            progress?.Report(T($"Informe: resultado {index + 1} de {entries.Count}…", $"Report: result {index + 1} of {entries.Count}…"));
            pdf.Heading(entry.Project.SampleName + " · exp. " + entry.Project.Sample.ExperimentExpression);
            pdf.Paragraph("Run " + entry.Run.RunId.ToString("N") + " · " + entry.Run.Status + " · " + entry.Run.OutputDirectory);
            if (entry.Results is not { } results)
            {
                pdf.Paragraph(T("Sin resultados calculados.", "No calculated results."));
                continue;
            }
            // Masses and dispersity only where the row carries both moments; elsewhere a dash, never a number.
            // The other labels are symbols and units; only the signal column has a word to translate.
            pdf.Table([.. columns.Select(c => c == "PeakLabel" ? T("Señal", "Signal") : UiText.TranslateDisplay(ResultPresentation.Label(c), language))],
                [.. results.Summary.Rows.Select(row => (IReadOnlyList<string>)[.. columns.Select(c =>
                    (c is "WeightAverageMolecularWeightDa" or "PDI" && !ScientificResultPolicy.Eligible(row)) || row.GetValueOrDefault(c) is not { Length: > 0 } value
                        ? "—" : ResultPresentation.Format(c, value, culture))])]);
            pdf.Paragraph(InternalReferenceStatus.Note(InternalReferenceStatus.Applied(results.Calibration.Rows.FirstOrDefault(), entry.Project.Sample), language));
            // The program's "no figure" choice is stored as map mode "none" (with source "mean").
            bool figures = options.Mode != "none" && options.Source != "none";
            if (figures && index == 0 && options.Source == "frozen-average") await FamilyFiguresAsync(pdf, entries, options, language, root, progress, ct).ConfigureAwait(false);
            else if (figures && options.Source != "frozen-average") await EntryFigureAsync(pdf, entry, options, language, progress, ct).ConfigureAwait(false);
            var context = ScientificReviewReporting.ResinContext(entry.Project);
            var reviews = entry.Project.ScientificReviews.Where(r => r.IsAccepted && r.AcquisitionFingerprint == context).Select(ScientificEvidenceIntegration.Card).ToArray();
            if (reviews.Length > 0) pdf.Paragraph(ScientificEvidenceIntegration.Describe(reviews, language));
        }
        if (scope == ReportScope.ResinSummary)
        {
            pdf.Heading(T("Resumen por resina", "Resin summary"));
            var summary = ResinSummaryPresentation.Create(entries, language);
            pdf.Table(summary.Columns, [.. summary.Rows.Select(row => (IReadOnlyList<string>)[.. summary.Columns.Select(c => ResultPresentation.Format(c, row.GetValueOrDefault(c) ?? "", culture))])]);
            pdf.Paragraph(ResinSummaryPresentation.GroupingNote(language));
        }
        else if (scope == ReportScope.Batch)
        {
            pdf.Heading(T("Lote", "Batch"));
            var batch = BatchExport.Summary(entries);
            pdf.Table([.. batch.Columns.Select(c => UiText.TranslateDisplay(c, language))], [.. batch.Rows.Select(row => (IReadOnlyList<string>)[.. batch.Columns.Select(c => row.GetValueOrDefault(c) ?? "")])]);
        }
        ct.ThrowIfCancellationRequested();
        // Each export gets its own new folder under report_exports: the program quarantines a report by
        // moving exactly that folder, so nothing else may share it.
        string folder = Path.Combine(Path.GetFullPath(root), "report_exports",
            DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture) + "_" + scope + "_" + language + "_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "report.pdf");
        pdf.Save(path);
        return path;
    }

    /// <summary>The entry's own MwOSY figure, or a written note when it is missing or no longer matches its result.</summary>
    async Task EntryFigureAsync(ReportPdf pdf, BatchReportEntry entry, ReportMapOptions options, string language, IProgress<string>? progress, CancellationToken ct)
    {
        bool es = language == "es";
        try
        {
            MwosyReportFigure? figure;
            if (options.Source == "selected") figure = MwosyReportFigures.LoadLatestSelected(entry, language);
            else
            {
                var prepared = await Provider.PrepareAsync(entry, language, progress, ct).ConfigureAwait(false);
                figure = MwosyReportFigures.Load(entry, language, prepared.SourceId);
            }
            if (figure is null) pdf.Paragraph(es ? "No hay figura MwOSY seleccionada para este resultado; no se sustituye por otra." : "No MwOSY figure was selected for this result; none is substituted.");
            else pdf.Figure(figure.PngBytes, (es ? "Figura " : "Figure ") + figure.Metadata.Mode + " · " + figure.SourceId + " · " + figure.Metadata.CreatedUtc.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture));
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            pdf.Paragraph((es ? "Figura no disponible (no se sustituye): " : "Figure unavailable (not substituted): ") + exception.Message);
        }
    }

    /// <summary>The map-family figures of the captured averages, one per sample group, after the first table.</summary>
    async Task FamilyFiguresAsync(ReportPdf pdf, IReadOnlyList<BatchReportEntry> entries, ReportMapOptions options, string language, string root, IProgress<string>? progress, CancellationToken ct)
    {
        bool es = language == "es";
        if (Provider is not IReportMapFigureProvider maps)
        {
            pdf.Paragraph(es ? "Las figuras de promedio no están disponibles en esta exportación." : "Average figures are not available in this export.");
            return;
        }
        try
        {
            string folder = Path.Combine(Path.GetFullPath(root), "map_figures", language);
            Directory.CreateDirectory(folder);
            var prepared = await maps.PrepareReportMapsAsync(entries, options, language, folder, progress, ct).ConfigureAwait(false);
            if (prepared.Length == 0) pdf.Paragraph(es ? "Ningún grupo de muestra tiene un promedio capturado; no se incluye figura." : "No sample group has a captured average; no figure is included.");
            foreach (var map in prepared)
            {
                var figure = await MwosyReportFigures.TryLoadMapFigureAsync(folder, map.SourceId, ct).ConfigureAwait(false);
                if (figure is null) pdf.Paragraph((es ? "Falta la figura de " : "Missing figure of ") + map.Label);
                else pdf.Figure(figure.PngBytes, map.Label + " · " + map.Kind + " · " + figure.SourceId);
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            pdf.Paragraph((es ? "Figura de promedio no disponible (no se sustituye): " : "Average figure unavailable (not substituted): ") + exception.Message);
        }
    }
}

/// <summary>Texts of the joined-edition (attenuation between points) view and export.</summary>
public static class JoinedEditionText
{
    /// <summary>Number format of the current display language.</summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(UiText.Language == "es" ? "es-ES" : "en-GB");
}
