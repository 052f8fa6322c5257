using System.Globalization;
using System.Net;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Texts of the research (complex joint) review.</summary>
public static class FlowResearchText
{
    static string L(string language, string es, string en) => language == "en" ? en : es;

    /// <summary>Summary, a blank line, then the limits (the window splits at the first blank line).</summary>
    public static string Summary(FlowComplexReview? review, string language)
    {
        if (review is null) return L(language, "Revisión compleja no disponible en este diagnóstico; vuelva a analizar.", "Complex review unavailable in this diagnosis; analyze again.");
        var culture = UiText.CultureFor(language);
        var best = review.Models.FirstOrDefault(m => m.Model == review.PreferredModel);
        var summary = L(language, "Modelo destacado: ", "Highlighted model: ") + FlowLabels.Model(review.PreferredModel, language)
            + (best is null ? "" : " · " + L(language, "objetivo ", "objective ") + best.Objective.ToString("G5", culture)
               + " · " + best.Folds.Count(f => f.Converged) + "/" + best.Folds.Length + L(language, " rampas retiradas convergentes", " held-out ramps converged"))
            + "\n" + L(language, "Modelos comparados: ", "Models compared: ") + string.Join(", ", review.Models.Select(m => FlowLabels.Model(m.Model, language)));
        var limits = review.Limits.Select(r => FlowLabels.Reason(r, language))
            .Append(L(language, "Revisión de investigación: no aprueba una corrección ni valida una masa.", "Research review: it neither approves a correction nor validates a mass."));
        return summary + "\n\n" + string.Join("\n", limits);
    }
}

/// <summary>Review of a measured S(b, a) grid, independent of the ramp diagnosis.</summary>
public static class FlowAcquisitionGrid
{
    /// <summary>Strict reading of reviewed JSON: property names case-insensitive, comments and trailing commas refused.</summary>
    public static JsonSerializerOptions ImportOptions { get; } = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Disallow, AllowTrailingCommas = false };

    /// <summary>Fits D and flow velocity on the physical grid and checks the signal bounds.</summary>
    public static FlowGridReview Analyze(FlowGridInput input, CancellationToken cancellationToken) => throw new NotImplementedException();

    /// <summary>Copies the grid, writes the review and its report into a new folder and returns the folder.</summary>
    public static async Task<string> Save(FlowGridInput input, FlowGridReview review, string sourcePath, string outputRoot, CancellationToken cancellationToken)
    {
        var folder = ConvectionDataService.NewFolder(outputRoot, "flow_grid");
        File.Copy(sourcePath, Path.Combine(folder, "input_" + Path.GetFileName(sourcePath)));
        await File.WriteAllTextAsync(Path.Combine(folder, "review.json"), JsonSerializer.Serialize(new { input, review }, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);
        var text = WebUtility.HtmlEncode(Text(input, review, "en")).Replace("\n", "<br>");
        await File.WriteAllTextAsync(Path.Combine(folder, "report.html"), $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Flow grid review</title></head><body><h1>Flow grid review</h1><p>{text}</p></body></html>", cancellationToken);
        return folder;
    }

    public static string Text(FlowGridInput input, FlowGridReview review, string language)
    {
        var c = UiText.CultureFor(language);
        string L(string es, string en) => language == "en" ? en : es;
        return $"{input.Signal} · {input.Source}\n{review.Verdict}\nD = {review.D.ToString("G4", c)} ·10⁻⁹ m²/s · v = {review.Velocity.ToString("G4", c)} · RMSE = {review.Rmse.ToString("G4", c)}\n"
            + L("Puntos: ", "Points: ") + input.B.Length + " × " + input.FirstMoment.Length
            + (review.Limits.Length > 0 ? "\n" + string.Join("\n", review.Limits) : "");
    }
}

/// <summary>Pilot acquisition design for a flow grid (a mathematical design, not a pulse program).</summary>
public static class FlowPilot
{
    public static Task<string> Export(string outputRoot, CancellationToken cancellationToken) => throw new NotImplementedException();
}
