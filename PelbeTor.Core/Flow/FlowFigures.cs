/*
 * Builds two figures as plain data: apparent D against Δ for every signal, and signed real echoes
 * against b for one signal, optionally with a model's prediction. Svg renders any figure onto
 * shared linear axes as standalone markup. ExportAsync writes both SVGs, a JSON of the diagnosis
 * and an HTML report into one new folder. The report links the SVGs by relative file name. Series
 * colours cycle through a fixed palette by series index.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Comparison figures of a flow diagnosis, shown in the window and exported as SVG.</summary>
public static class FlowFigures
{
    /// <summary>
    /// There are eight colours, so the ninth series reuses the first.
    /// </summary>
    static readonly string[] Palette = ["#1F77B4", "#D62728", "#2CA02C", "#9467BD", "#FF7F0E", "#17BECF", "#8C564B", "#E377C2"];
    static string L(string language, string es, string en) => language == "en" ? en : es;

    /// <summary>Apparent D (real part) against the diffusion delay, one series per signal; standards only when asked.</summary>
    public static FlowFigure Trend(FlowAudit audit, bool includeStandards, string language)
    {
        // The index i counts only diagnoses that pass the standards filter, so colours shift when
        // standards are hidden.
        var series = audit.Diagnoses.Where(d => includeStandards || !d.Input.IsReference).Select((d, i) =>
        {
            // Only non-finite values are dropped here; zero or negative D are still plotted,
            // unlike in FlowConclusion.From.
            var ramps = d.Ramps.Where(r => double.IsFinite(r.DeltaMs) && double.IsFinite(r.DReal)).OrderBy(r => r.DeltaMs).ToArray();
            return new FlowFigureSeries(d.Input.Label + " · " + d.Input.Ppm.ToString("0.###", UiText.CultureFor(language)) + " ppm",
                ramps.Select(r => r.DeltaMs).ToArray(), ramps.Select(r => r.DReal).ToArray(), Palette[i % Palette.Length], d.Input.IsReference, true, true);
        }).ToArray();
        return new FlowFigure(L(language, "D aparente frente a Δ", "Apparent D versus Δ"),
            L(language, "Sin convección, D no depende de Δ. Una tendencia sola no identifica convección.", "Without convection D does not depend on Δ. A trend alone does not identify convection."),
            "Δ (ms)", "D (10⁻⁹ m²/s)", series);
    }

    /// <summary>
    /// Signed real echoes of each ramp against b (points) and, when a model is given, its
    /// prediction (lines). The tail view keeps the upper half of b, where flow lobes show.
    /// </summary>
    public static FlowFigure Echoes(FlowDiagnosis diagnosis, FlowModelFit? model, bool tailDetail, string language)
    {
        var list = new List<FlowFigureSeries>();
        for (int i = 0; i < diagnosis.Input.Ramps.Length; i++)
        {
            var ramp = diagnosis.Input.Ramps[i];
            var color = Palette[i % Palette.Length];
            // With no b values, bMax is 0 and the tail test keeps every point with nonnegative b.
            double bMax = ramp.BScaled.Length == 0 ? 0 : ramp.BScaled.Max();
            // Only indices present in both arrays are used. In the tail view, b max 2.0 keeps the
            // points with b ≥ 1.0.
            var keep = Enumerable.Range(0, Math.Min(ramp.BScaled.Length, ramp.Real.Length)).Where(k => !tailDetail || ramp.BScaled[k] >= bMax / 2).ToArray();
            // Measured echoes are points without a line.
            list.Add(new FlowFigureSeries(ramp.Id, keep.Select(k => ramp.BScaled[k]).ToArray(), keep.Select(k => ramp.Real[k]).ToArray(), color, false, true, false));
            // Predictions are matched to ramps by index; ramps beyond the model's prediction count
            // stay data-only.
            if (model is not null && i < model.Prediction.Length)
            {
                var p = model.Prediction[i];
                // The prediction uses the same b subset as the data, cut to the prediction's own
                // length.
                var fitted = keep.Where(k => k < p.Length).ToArray();
                // The prediction is a dashed line without points, in the same colour as its ramp.
                list.Add(new FlowFigureSeries(ramp.Id + " · " + FlowLabels.Model(model.Model, language), fitted.Select(k => ramp.BScaled[k]).ToArray(), fitted.Select(k => p[k]).ToArray(), color, true, false, true));
            }
        }
        return new FlowFigure(L(language, "Ecos reales con signo", "Signed real echoes") + (tailDetail ? L(language, " · cola", " · tail") : ""),
            model is null ? L(language, "Sin modelo seleccionado: sólo datos.", "No model selected: data only.")
                          : L(language, "Líneas: ajuste condicional, no corrección aprobada.", "Lines: conditional fit, not an approved correction."),
            "b (10⁹ s/m²)", L(language, "Re(I) normalizada", "Normalised Re(I)"), list.ToArray());
    }

    /// <summary>
    /// Writes the diagnosis of the selected signal, both figures as SVG and an HTML report into a
    /// new folder, and returns the report path. Nothing is corrected.
    /// </summary>
    public static async Task<string> ExportAsync(FlowAudit audit, FlowDiagnosis diagnosis, FlowModelFit? model, string outputRoot, string language, CancellationToken cancellationToken)
    {
        var folder = ConvectionDataService.NewFolder(outputRoot, "flow_diagnosis");
        // The exported trend always includes standards, and the echo figure always shows the full
        // b range.
        var trend = Trend(audit, true, language);
        var echoes = Echoes(diagnosis, model, false, language);
        await File.WriteAllTextAsync(Path.Combine(folder, "trend.svg"), Svg(trend), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(folder, "echoes.svg"), Svg(echoes), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(folder, "flow_diagnosis.json"),
            JsonSerializer.Serialize(new { audit.Schema, audit.CreatedUtc, audit.Study.ConfigurationKey, audit.Study.Request.DataRoot, diagnosis, model = model?.Model }, NativeAnalysisService.StateOptions), cancellationToken);
        var c = FlowConclusion.From(diagnosis);
        // The texts are HTML-encoded, and their newline separators become line breaks so
        // multi-line sections display as written.
        string e(string s) => WebUtility.HtmlEncode(s).Replace("\n", "<br>");
        var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Flow diagnosis</title></head><body>");
        html.Append($"<h1>{e(c.Title(language))} · {e(diagnosis.Input.Label)}</h1>");
        html.Append($"<p>{e(audit.Study.Request.DataRoot)} · {e(audit.CreatedUtc.ToString("O"))} · {e(audit.Schema)}</p>");
        html.Append($"<h2>{e(L(language, "Evidencia", "Evidence"))}</h2><p>{e(c.Evidence(language))}</p>");
        html.Append($"<h2>{e(L(language, "Decisión", "Decision"))}</h2><p>{e(FlowLabels.Decision(diagnosis, language))}</p>");
        html.Append($"<h2>{e(L(language, "Límites", "Limitations"))}</h2><p>{e(c.Limitations(language))}</p>");
        // The image sources are relative names, so the report only shows the figures while it
        // stays beside the two SVG files.
        html.Append("<img src=\"trend.svg\" alt=\"trend\"><img src=\"echoes.svg\" alt=\"echoes\">");
        html.Append($"<p>{e(L(language, "Sin corrección aplicada; los resultados originales no cambian.", "No correction applied; original results are unchanged."))}</p></body></html>");
        var report = Path.Combine(folder, "report.html");
        await File.WriteAllTextAsync(report, html.ToString(), cancellationToken);
        return report;
    }

    /// <summary>A plain linear-axes SVG of a figure; non-finite points are skipped.</summary>
    internal static string Svg(FlowFigure figure)
    {
        // The plot area spans 550 × 330 inside a 640 × 420 canvas.
        const double W = 640, H = 420, left = 70, right = 20, top = 40, bottom = 50;
        var inv = CultureInfo.InvariantCulture;
        // The range covers finite points from every series, so all series share one pair of axes.
        var pts = figure.Series.SelectMany(s => s.X.Zip(s.Y)).Where(p => double.IsFinite(p.First) && double.IsFinite(p.Second)).ToArray();
        double x0 = pts.Length > 0 ? pts.Min(p => p.First) : 0, x1 = pts.Length > 0 ? pts.Max(p => p.First) : 1;
        double y0 = pts.Length > 0 ? pts.Min(p => p.Second) : 0, y1 = pts.Length > 0 ? pts.Max(p => p.Second) : 1;
        // Degenerate ranges are widened by 1 to avoid dividing by zero: a single point at x = 5
        // gives an axis from 5 to 6, and no points give 0 to 1.
        if (x1 <= x0) x1 = x0 + 1; if (y1 <= y0) y1 = y0 + 1;
        // x0 maps to 70 and x1 to 620.
        string X(double v) => (left + (v - x0) / (x1 - x0) * (W - left - right)).ToString("0.##", inv);
        // SVG y grows downward, so y0 maps to 370 and y1 to 40.
        string Y(double v) => (H - bottom - (v - y0) / (y1 - y0) * (H - top - bottom)).ToString("0.##", inv);
        string e(string s) => WebUtility.HtmlEncode(s);
        var svg = new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{W}\" height=\"{H}\" font-family=\"sans-serif\" font-size=\"12\">");
        svg.Append($"<text x=\"{left}\" y=\"22\" font-size=\"15\">{e(figure.Title)}</text>");
        svg.Append($"<rect x=\"{left}\" y=\"{top}\" width=\"{W - left - right}\" height=\"{H - top - bottom}\" fill=\"none\" stroke=\"#444\"/>");
        svg.Append($"<text x=\"{W / 2}\" y=\"{H - 12}\" text-anchor=\"middle\">{e(figure.XTitle)}</text>");
        svg.Append($"<text x=\"16\" y=\"{H / 2}\" transform=\"rotate(-90 16 {H / 2})\" text-anchor=\"middle\">{e(figure.YTitle)}</text>");
        // Only the endpoint values are labelled; there are no intermediate ticks.
        svg.Append($"<text x=\"{left}\" y=\"{H - bottom + 16}\">{x0.ToString("G4", inv)}</text><text x=\"{W - right}\" y=\"{H - bottom + 16}\" text-anchor=\"end\">{x1.ToString("G4", inv)}</text>");
        svg.Append($"<text x=\"{left - 4}\" y=\"{H - bottom}\" text-anchor=\"end\">{y0.ToString("G4", inv)}</text><text x=\"{left - 4}\" y=\"{top + 10}\" text-anchor=\"end\">{y1.ToString("G4", inv)}</text>");
        foreach (var s in figure.Series)
        {
            // Zip stops at the shorter array, and non-finite pairs are skipped for this series.
            var p = s.X.Zip(s.Y).Where(q => double.IsFinite(q.First) && double.IsFinite(q.Second)).ToArray();
            // A polyline needs at least two points, so a single-point line series draws nothing
            // unless Points is set.
            if (s.Line && p.Length > 1)
                svg.Append($"<polyline fill=\"none\" stroke=\"{s.Color}\" stroke-width=\"1.5\"{(s.Dashed ? " stroke-dasharray=\"5 3\"" : "")} points=\"{string.Join(" ", p.Select(q => X(q.First) + "," + Y(q.Second)))}\"/>");
            if (s.Points) foreach (var q in p) svg.Append($"<circle cx=\"{X(q.First)}\" cy=\"{Y(q.Second)}\" r=\"2.5\" fill=\"{s.Color}\"/>");
        }
        return svg.Append("</svg>").ToString();
    }
}
