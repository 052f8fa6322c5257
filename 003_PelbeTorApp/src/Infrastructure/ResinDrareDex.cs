/*
 * Decides how reviewed reference signals and enabled peak selections carry over into another
 * sample configuration, preferring what the destination already holds. CanRetain reuses an
 * existing enabled reference only when exactly one reference matches the requested label and every
 * review, radius, primary and extraction field agrees, and its review still validates against the
 * destination. SameExtraction supplies the extraction comparison. MergeMissingSelections adds only
 * the source peaks the destination lacks, then checks all enabled selections against the spectrum.
 * ReferenceSignalCheck is a serializable record of check results.
 */
using PelbeTor.Core;

namespace PelbeTor.App.Infrastructure;

/// <summary>Owns the local-first policy for propagating one already reviewed signal.</summary>
internal static class ReferencePropagationReuse
{
    public static bool CanRetain(
        SampleConfiguration destination,
        ReferenceSelection requested,
        out ReferenceSelection? retained)
    {
        // retained stays null on every path that returns false.
        retained = null;
        // Disabled references are ignored, and labels match after trimming, ignoring case.
        var sameLabel = destination.References.Where(r => r.Enabled && r.Label.Trim()
            .Equals(requested.Label.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        // No match or several matches is ambiguous, so nothing is reused. A request without a
        // review is never retained either.
        if (sameLabel.Length != 1 || requested.Review is not { } requestedReview) return false;
        var existing = sameLabel[0];
        if (existing.Review is not { } review ||
            review.RequiresReview ||
            existing.KnownRadiusAngstrom != requested.KnownRadiusAngstrom ||
            existing.IsPrimary != requested.IsPrimary ||
            review.Solvent != requestedReview.Solvent ||
            !review.CatalogueId.Equals(requestedReview.CatalogueId, StringComparison.Ordinal) ||
            !review.CatalogueIdentity.Equals(requestedReview.CatalogueIdentity, StringComparison.Ordinal) ||
            !SameExtraction(requested, existing)) return false;
        try
        {
            // Validation runs only after the cheaper field comparisons pass. The listed exception
            // types turn into false, and any other exception propagates.
            review.Validate(destination, existing, requireCurrentSpectrum: true);
            retained = existing;
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException
                                   or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    private static bool SameExtraction(ReferenceSelection request, ReferenceSelection existing)
    {
        // Two missing extractions count as equal. One missing and one present do not.
        if (request.Extraction is null || existing.Extraction is null)
            return request.Extraction is null && existing.Extraction is null;
        // If either side has a manual selection, both must have one, with the same decision hash
        // compared ordinally and the same center ppm. Both selections must then validate.
        if (request.Extraction.ManualSelection is not null || existing.Extraction.ManualSelection is not null)
        {
            if (request.Extraction.ManualSelection is not { } requestManual ||
                existing.Extraction.ManualSelection is not { } existingManual ||
                !requestManual.DecisionSha256.Equals(existingManual.DecisionSha256, StringComparison.Ordinal) ||
                request.Extraction.CenterPpm != existing.Extraction.CenterPpm) return false;
            try
            {
                requestManual.Validate();
                existingManual.Validate();
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException)
            { return false; }
        }
        // Centers are compared as offsets from each signal's ppm, within 1e-10. For example, a
        // center of 7.27 at ppm 7.26 matches a center of 7.31 at ppm 7.30, since both offsets are
        // 0.01.
        return request.Extraction.Protocol == existing.Extraction.Protocol &&
               request.Extraction.PointSelection == existing.Extraction.PointSelection &&
               request.Extraction.HalfWidthPpm == existing.Extraction.HalfWidthPpm &&
               Math.Abs((request.Extraction.CenterPpm - request.Ppm) -
                   (existing.Extraction.CenterPpm - existing.Ppm)) <= 1e-10;
    }

    public static int MergeMissingSelections(SampleConfiguration source, SampleConfiguration destination,
        SpectrumData spectrum, double radius)
    {
        var requested = source.Peaks.Where(p => p.Enabled).Select(p => p.Label.Trim()).ToArray();
        // Blank labels or labels that repeat ignoring case abort the merge before the destination
        // is touched.
        if (requested.Any(string.IsNullOrWhiteSpace) ||
            requested.Distinct(StringComparer.OrdinalIgnoreCase).Count() != requested.Length)
            throw new InvalidOperationException(
                ReferenceText.Pick("Las etiquetas activas deben ser únicas y no estar vacías antes de propagar.",
                    "Active labels must be unique and nonempty before propagation."));
        var mapped = AnalysisRunner.Clone(source);
        var existing = destination.Peaks.Where(p => p.Enabled).ToArray();
        var kept = 0;
        // The filter keeps the source peaks the destination lacks and counts the rest in kept.
        // ToList runs the lambda once per peak, so each peak is counted at most once.
        mapped.Peaks = source.Peaks.Where(p => p.Enabled).Where(p =>
        {
            var exists = existing.Any(q => q.Label.Trim().Equals(p.Label.Trim(), StringComparison.OrdinalIgnoreCase));
            if (!exists)
            {
                // When no label matches, the peak is mapped alone into a throwaway configuration.
                // It counts as present if an enabled destination peak sits at the same spectrum
                // index.
                var target = new SampleConfiguration();
                var probe = new SampleConfiguration { Peaks = [p] };
                BatchDiscoveryService.MapSelections(probe, target, spectrum, radius);
                exists = existing.Any(q => q.SpectrumIndex == target.Peaks[0].SpectrumIndex);
            }
            if (exists) kept++;
            return !exists;
        }).ToList();
        BatchDiscoveryService.MergeSelections(mapped, destination, spectrum, radius);
        var combined = destination.Peaks.Where(p => p.Enabled)
            .Concat(destination.References.Where(r => r.Enabled)).ToArray();
        // After the merge, enabled peaks and references must use distinct indices. Each index must
        // be 1-based and within the spectrum, and each ppm must be finite and within 1e-8 of the
        // spectrum value. Index 1 reads spectrum.Ppm[0].
        if (combined.Select(p => p.SpectrumIndex).Distinct().Count() != combined.Length ||
            combined.Any(p => p.SpectrumIndex < 1 || p.SpectrumIndex > spectrum.Ppm.Length ||
                              !double.IsFinite(p.Ppm) || Math.Abs(spectrum.Ppm[p.SpectrumIndex - 1] - p.Ppm) > 1e-8))
            throw new InvalidOperationException(
                ReferenceText.Pick("Las selecciones del destino no coinciden con su espectro; revise esta rampa antes de sustituirlas.",
                    "Destination selections do not match its spectrum; review this ramp before replacing them."));
        // The result is the number of source peaks skipped because the destination already had
        // them, not the number added.
        return kept;
    }

    /// <summary>
    /// Matches an empty message, either of two exact Spanish duplicate-maximum messages, or any
    /// message carrying the not-applied prefix in Spanish or English. All comparisons are ordinal.
    /// </summary>
    public static bool ResolvedDuplicateMappingError(string message)
        => message.Length == 0 ||
           message == "Dos señales o una señal y su referencia coinciden en el mismo máximo; revise la asignación." ||
           message == "Dos señales coinciden en el mismo máximo; revise el entorno de búsqueda." ||
           message.StartsWith("Propagación no aplicada: ", StringComparison.Ordinal) ||
           message.StartsWith("Propagation not applied: ", StringComparison.Ordinal);
}

public sealed partial record ReferenceSignalCheck
{
    /// <summary>
    /// The defaults describe an unreviewed check: a requires-review code, unknown statuses, the
    /// legacy-point protocol and no measured values.
    /// </summary>
    public string Code { get; init; } = "metadata-requires-review";
    public bool? SignalPresent { get; init; }
    public int CandidateCount { get; init; }
    public int? PointPoints { get; init; }
    public string PointStatus { get; init; } = "unknown";
    public double? PeakSnr { get; init; }
    public bool? WindowGuardPassed { get; init; }
    public double? WindowR2 { get; init; }
    public string WindowGuardMessage { get; init; } = "";
    public string Protocol { get; init; } = "legacy-point";
    public double? P30us { get; init; }
    public double? BMinSPerMm2 { get; init; }
    public double? CandidatePpm { get; init; }
    public double? WindowCenterPpm { get; init; }
    public string Details { get; init; } = "";
    public bool SourceCanProceed { get; init; }
    public bool IsSource { get; init; }
    /// <summary>
    /// Null evidence is left out when System.Text.Json writes the record.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ReferencePointSelectionEvidence? PointSelection { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceManualPointSelectionEvidence? ManualPointSelection { get; init; }
    public string NoiseCompatibility { get; init; } = "unknown";
}
