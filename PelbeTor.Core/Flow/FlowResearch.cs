/*
 * Turns a complex joint review into two-language text, checks and fits a measured echo grid S(b,
 * a) for D and flow velocity, saves that grid review to a new folder, and exports a blank pilot
 * grid. Analyze validates shapes and values, builds one weighted point per (b, a) pair, fits a
 * uniform-flow model and collects limits; the verdict is favourable only when no limit was added.
 * Save and Text consume the input together with the review Analyze returned. The exported template
 * has zero noise and Reviewed false, so Analyze refuses it until noise is filled in and flags it
 * until it is reviewed.
 */
using System.Globalization;
using System.Numerics;
using System.Net;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Texts of the research (complex joint) review.</summary>
public static class FlowResearchText
{
    /// <summary>
    /// Only the exact code "en" selects English; any other value, null included, gets the Spanish
    /// text.
    /// </summary>
    static string L(string language, string es, string en) => language == "en" ? en : es;

    /// <summary>Summary, a blank line, then the limits (the window splits at the first blank line).</summary>
    public static string Summary(FlowComplexReview? review, string language)
    {
        // A null review yields this single message with no limits section after it.
        if (review is null) return L(language, "Revisión compleja no disponible en este diagnóstico; vuelva a analizar.", "Complex review unavailable in this diagnosis; analyze again.");
        var culture = UiText.CultureFor(language);
        // Null when PreferredModel is absent from Models; the objective and fold count are then
        // left out of the summary.
        var best = review.Models.FirstOrDefault(m => m.Model == review.PreferredModel);
        var summary = L(language, "Modelo destacado: ", "Highlighted model: ") + FlowLabels.Model(review.PreferredModel, language)
            + (best is null ? "" : " · " + L(language, "objetivo ", "objective ") + best.Objective.ToString("G5", culture)
               + " · " + best.Folds.Count(f => f.Converged) + "/" + best.Folds.Length + L(language, " rampas retiradas convergentes", " held-out ramps converged"))
            + "\n" + L(language, "Modelos comparados: ", "Models compared: ") + string.Join(", ", review.Models.Select(m => FlowLabels.Model(m.Model, language)));
        // The fixed disclaimer is appended after the review's own limits, so the limits section
        // always has at least one line.
        var limits = review.Limits.Select(r => FlowLabels.Reason(r, language))
            .Append(L(language, "Revisión de investigación: no aprueba una corrección ni valida una masa.", "Research review: it neither approves a correction nor validates a mass."));
        // The summary part uses single newlines only, so the first blank line falls here, where
        // the window splits summary from limits.
        return summary + "\n\n" + string.Join("\n", limits);
    }
}

/// <summary>Review of a measured S(b, a) grid, independent of the ramp diagnosis.</summary>
public static class FlowAcquisitionGrid
{
    /// <summary>Strict reading of reviewed JSON: property names case-insensitive, comments and trailing commas refused.</summary>
    public static JsonSerializerOptions ImportOptions { get; } = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Disallow, AllowTrailingCommas = false };

    /// <summary>Fits D and flow velocity on the physical grid and checks the signal bounds.</summary>
    public static FlowGridReview Analyze(FlowGridInput input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // These lengths define the expected shape: nb rows (one per b), each with na columns (one
        // per first moment).
        int nb = input.B?.Length ?? 0, na = input.FirstMoment?.Length ?? 0;
        // A matrix passes only if it has exactly nb rows, none null, each with na finite values;
        // Imaginary is optional but must match when given.
        bool Shaped(double[][]? m) => m is not null && m.Length == nb && m.All(row => row is not null && row.Length == na && row.All(double.IsFinite));
        if (!Shaped(input.Real) || (input.Imaginary is not null && !Shaped(input.Imaginary)))
            throw new InvalidDataException(UiText.L("Las matrices de ecos deben tener una fila por b y una columna por momento, finitas.", "Echo matrices must have one finite row per b and one column per moment."));
        // b must be finite and non-negative, while moments may have either sign; each axis needs
        // at least two distinct values, so {1, 1, 2} passes but {1, 1} does not.
        if (input.B!.Any(b => !double.IsFinite(b) || b < 0) || input.FirstMoment!.Any(a => !double.IsFinite(a)) || input.B!.Distinct().Count() < 2 || input.FirstMoment!.Distinct().Count() < 2)
            throw new InvalidDataException(UiText.L("La rejilla necesita al menos dos b y dos momentos distintos, finitos.", "The grid needs at least two distinct finite b values and two distinct moments."));
        // Written as !(Noise > 0) so that NaN is also refused.
        if (!(input.Noise > 0) || !double.IsFinite(input.Noise)) throw new InvalidDataException(UiText.L("El ruido debe ser positivo.", "Noise must be positive."));
        cancellationToken.ThrowIfCancellationRequested();
        bool complex = input.Imaginary is not null;
        // Points run row by row (b outer, moment inner), each weighted 1/σ²: Noise 0.01 gives
        // weight 10000. A real-only grid uses 0 as the imaginary part.
        var points = (from i in Enumerable.Range(0, nb) from j in Enumerable.Range(0, na)
                      select new FlowPoint(0, input.B[i], input.FirstMoment[j], 0, input.Real[i][j], complex ? input.Imaginary![i][j] : 0, 1 / (input.Noise * input.Noise))).ToArray();
        // D in the inverse units of b (10⁻⁹ m²/s for b in 10⁹ s/m²), searched from 10⁻³ to 10², a range
        // wider than solvent to polymer; a result at either end is reported as a bound.
        var fit = FlowFitting.Fit("uniform_flow", points, 1, complex, 1e-3, 1e2);
        // Averaged over all nb×na points; with an imaginary matrix the squared complex residual
        // magnitude is used, otherwise only the real residual.
        double rmse = Math.Sqrt(points.Average(p =>
        {
            var r = new Complex(p.Re, p.Im) - fit.Predict(p);
            return complex ? r.Real * r.Real + r.Imaginary * r.Imaginary : r.Real * r.Real;
        }));
        var limits = new List<string>();
        if (!input.Reviewed) limits.Add(UiText.L("La rejilla no está revisada.", "The grid is not reviewed."));
        double amplitude = Math.Abs(fit.Amplitudes[0]);
        // Any echo magnitude above |first fitted amplitude| + 3σ adds a limit: amplitude 1 and
        // Noise 0.01 give a threshold of 1.03.
        if (points.Any(p => Math.Sqrt(p.Re * p.Re + p.Im * p.Im) > amplitude + 3 * input.Noise))
            limits.Add(UiText.L("Hay ecos mayores que la amplitud ajustada más 3σ.", "Some echoes exceed the fitted amplitude plus 3σ."));
        if (fit.AtBoundary || !fit.Converged) limits.Add(UiText.L("D o v quedan en un límite de búsqueda o el ajuste no converge.", "D or v sits at a search bound or the fit did not converge."));
        if (rmse > 2 * input.Noise) limits.Add(UiText.L("El error del ajuste supera 2σ.", "The fit error exceeds 2σ."));
        // Zero counts as either sign: moments [0, 0.5, 1] are flagged, [-1, 0, 1] are not.
        if (input.FirstMoment.All(a => a >= 0) || input.FirstMoment.All(a => a <= 0))
            limits.Add(UiText.L("Los momentos tienen un solo signo: el signo de v no se separa de una fase constante.", "Moments have one sign only: the sign of v is not separated from a constant phase."));
        var verdict = limits.Count == 0
            ? UiText.L("Difusión y flujo separados en la rejilla.", "Diffusion and flow separated on the grid.")
            : UiText.L("Revise los límites antes de usar D o v.", "Review the limits before using D or v.");
        return new FlowGridReview(verdict, fit.D, fit.Velocity, rmse, limits.ToArray());
    }

    /// <summary>Copies the grid, writes the review and its report into a new folder and returns the folder.</summary>
    public static async Task<string> Save(FlowGridInput input, FlowGridReview review, string sourcePath, string outputRoot, CancellationToken cancellationToken)
    {
        var folder = ConvectionDataService.NewFolder(outputRoot, "flow_grid");
        // The source file is copied under its own name with an "input_" prefix, beside the review.
        File.Copy(sourcePath, Path.Combine(folder, "input_" + Path.GetFileName(sourcePath)));
        await File.WriteAllTextAsync(Path.Combine(folder, "review.json"), JsonSerializer.Serialize(new { input, review }, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);
        // The report is always English. Encoding happens before newlines become <br>, so the
        // inserted tags are not escaped.
        var text = WebUtility.HtmlEncode(Text(input, review, "en")).Replace("\n", "<br>");
        await File.WriteAllTextAsync(Path.Combine(folder, "report.html"), $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Flow grid review</title></head><body><h1>Flow grid review</h1><p>{text}</p></body></html>", cancellationToken);
        return folder;
    }

    public static string Text(FlowGridInput input, FlowGridReview review, string language)
    {
        var c = UiText.CultureFor(language);
        string L(string es, string en) => language == "en" ? en : es;
        // Numbers follow the requested language's culture, but Verdict and Limits keep whatever
        // language UiText.L gave when Analyze ran. D is labelled in 10⁻⁹ m²/s, matching b in 10⁹
        // s/m².
        return $"{input.Signal} · {input.Source}\n{review.Verdict}\nD = {review.D.ToString("G4", c)} ·10⁻⁹ m²/s · v = {review.Velocity.ToString("G4", c)} · RMSE = {review.Rmse.ToString("G4", c)}\n"
            + L("Puntos: ", "Points: ") + input.B.Length + " × " + input.FirstMoment.Length
            + (review.Limits.Length > 0 ? "\n" + string.Join("\n", review.Limits) : "");
    }
}

/// <summary>Pilot acquisition design for a flow grid (a mathematical design, not a pulse program).</summary>
public static class FlowPilot
{
    /// <summary>
    /// Writes a grid template (b as fractions of the largest b, first moments of both signs as
    /// fractions of the largest moment, zero echoes, not reviewed) and a README into a new folder.
    /// </summary>
    public static async Task<string> Export(string outputRoot, CancellationToken cancellationToken)
    {
        var folder = ConvectionDataService.NewFolder(outputRoot, "flow_pilot");
        // Five b fractions by five symmetric moment fractions give 25 points; the negative moments
        // keep the sign check of Analyze from flagging the design.
        double[] b = [0, 0.25, 0.5, 0.75, 1], a = [-1, -0.5, 0, 0.5, 1];
        // Real and Imaginary are zero matrices of the grid's shape, with noise 0 and Reviewed
        // false, so the user must fill them before Analyze accepts the file.
        var template = new FlowGridInput("REQUIRED: signal", "REQUIRED: acquisition and reviewer", b, a,
            b.Select(_ => new double[a.Length]).ToArray(), b.Select(_ => new double[a.Length]).ToArray(), 0, false);
        await File.WriteAllTextAsync(Path.Combine(folder, "pilot_grid_TEMPLATE.json"), JsonSerializer.Serialize(template, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(folder, "README.txt"),
            "Flow pilot grid: a mathematical design, not a pulse program.\n"
            + "Acquire echoes S(b, a) on every pair of diffusion weighting b (row) and first gradient moment a (column).\n"
            + "B holds fractions of the largest b and FirstMoment fractions of the largest moment, of both signs so the sign of v separates from a constant phase: replace them with the values of the real sequence (b in 10^9 s/m2, a in s/m).\n"
            + "Fill Real and Imaginary with the normalised echoes, Noise with their standard deviation, and set Reviewed to true only after the sequence, its gradient calibration and moments were checked.\n", cancellationToken);
        return folder;
    }
}
