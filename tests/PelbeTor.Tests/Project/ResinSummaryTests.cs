/*
 * Tests the per-resin summary, its English presentation, the saved monoexponential summary and the
 * Word files of a batch export. The data comes from the ResultsTests helpers, imported statically.
 * MakeBatchAsync lays out two completed "ps" ramps and one pending "ppg" ramp of one resin. The
 * tests read rows keyed by column header and compare the formatted strings. Each instance works in
 * its own temporary folder, removed on Dispose.
 */
using DocumentFormat.OpenXml.Packaging;
using PelbeTor.Core;
using static PelbeTor.Tests.Project.ResultsTests;

namespace PelbeTor.Tests.Project;

/// <summary>The resin summary and the batch documents, on a batch folder made as a batch run leaves it.</summary>
public sealed class ResinSummaryTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "pelbetor-resins-" + Guid.NewGuid().ToString("N"));
    public ResinSummaryTests() => Directory.CreateDirectory(_dir);
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task ResinSummaryClassifiesSignalsAndKeepsTheSigmaCriterion()
    {
        var batch = await MakeBatchAsync(_dir);
        // The two "ps" ramps merge into the first row. The pending "ppg" ramp forms the second
        // row.
        var rows = ResinSummary.Create(batch.Entries).Rows;
        Assert.Equal(2, rows.Count);
        var a = rows[0];
        Assert.Equal("ResinA", a["Muestra"]);
        // Of r1's extra signals, B is excluded, S has the solvent role and Q is quality-blocked.
        // Only Q counts as blocked. Only E, which has D and Rh but no Mw, counts as lacking a
        // molecular response.
        Assert.Equal(("2", "2", "2", "1", "1"), (a["Rampas"], a["Señales"], a["Señales independientes"], a["Señales bloqueadas por calidad"], a["Señales sin respuesta molecular"]));
        // D and Rh include the signal without molecular response; Mw, Đ and σ only the included ones.
        Assert.Equal("2 ± 1", a["D (10⁻⁹ m²/s)"]);
        Assert.Equal("4 ± 2", a["Rh (Å)"]);
        // Mw pools 1000 and 1200, giving 1100 ± 141.42, shown as 141. Đ from 1.2 and 1.4 and σ
        // from 0.3 and 0.5 both have a deviation of 0.1414. The 0.005 threshold is shown as
        // "Umbral 0,5 %".
        Assert.Equal("1100 ± 141", a["Mw (Da)"]);
        Assert.Equal("1.3 ± 0.141", a["Đ"]);
        Assert.Equal("0.4 ± 0.141", a["σ (Da)"]);
        Assert.Equal("Umbral 0,5 %", a["Criterio σ"]);
        var pending = rows[1];
        // A ramp without results still gets a row: zero signals, dashes for values, "Sin
        // resultados" as criterion, and its own protocol key.
        Assert.Equal(("ResinA", "0", "—", "Sin resultados", "ppg|dilute"), (pending["Muestra"], pending["Señales"], pending["D (10⁻⁹ m²/s)"], pending["Criterio σ"], pending["Protocolo"]));
        var english = ResinSummaryPresentation.Create(batch.Entries, "en");
        // The English view has exactly these ten columns, in this order. It writes the threshold
        // with a decimal point.
        Assert.Equal(["Sample", "D (10⁻⁹ m²/s)", "Rh (Å)", "Mw (Da)", "MWav (Da)", "Đ", "σ (Da)", "σ criterion", "Ramps", "Signals"], english.Columns);
        Assert.Equal("Threshold 0.5 %", english.Rows[0]["σ criterion"]);
    }

    [Fact]
    public void SavedMonoFitsOfTwoRampsOfOneResinGiveOneSummaryRow()
    {
        // Each ramp is a saved mono fit at four b values, with Signal_A = exp(−b·1e6·0.8e-9); for
        // b = 100 that is exp(−0.08).
        BatchReportEntry Ramp(int number, string experiments)
        {
            var project = new AnalysisProject { Name = "Lote", SampleName = "ResinA · " + number };
            project.Sample.DataRoot = "/data/ResinA"; project.Sample.ExperimentExpression = experiments; project.Settings.MolecularCalibration = "ps";
            var rows = new[] { 100.0, 400, 900, 1600 }.Select(b => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
                { ["B_s_mm2"] = b.ToString("R", System.Globalization.CultureInfo.InvariantCulture), ["Signal_A"] = Math.Exp(-b * 1e6 * 0.8e-9).ToString("R", System.Globalization.CultureInfo.InvariantCulture) }).ToArray();
            return new(project, new RunRecord { Status = "Completado", OutputDirectory = _dir }, new ResultBundle { Attenuations = new CsvTable(["B_s_mm2", "Signal_A"], rows) });
        }
        BatchReportEntry[] entries = [Ramp(1, "10-12"), Ramp(2, "20-22")];

        // Both ramps share DataRoot and calibration, so they give one row. That row lists both
        // experiment ranges and counts two saved fits.
        var row = Assert.Single(SavedMonoexponentialResults.Create(entries).Summary.Rows);

        Assert.Single(ResinSummary.Create(entries).Rows);
        Assert.Equal(("10-12; 20-22", "2"), (row["Ramps"], row["SavedFits"]));
    }

    [Fact]
    public void SigmaCriteriaOfDifferentMethodsAreNamedAndNeverPooled()
    {
        // filtered has a filtered σ and the 0.005 threshold, and historical has only SigmaLogDa.
        // undocumented has a filtered σ but no threshold.
        var filtered = Measured("A", "1", "2", "1000", "1.2", "0.3");
        var historical = Signal("A", ("SigmaLogDa", "0.7"));
        var undocumented = Signal("A", ("SigmaLogFilteredDa", "0.2"));
        Assert.Equal(("SigmaLogFilteredDa", "SigmaLogDa"), (ResinSummary.SigmaKey(filtered), ResinSummary.SigmaKey(historical)));
        Assert.Equal("Sin umbral (histórico)", ResinSummary.SigmaCriterion(historical));
        Assert.Equal("Umbral no documentado", ResinSummary.SigmaCriterion(undocumented));
        var project = new AnalysisProject(); project.Sample.DataRoot = "/data/ResinA"; project.Settings.MolecularCalibration = "ps";
        // Signal B in this folder carries only the historical σ. Its criterion is therefore named
        // next to A's, and σ becomes a dash instead of a pooled value.
        var results = ResultLoader.Load(MakeResult(Path.Combine(_dir, "mixed"), filtered, new(Measured("B", "1", "2", "900", "1.1", "")) { ["SigmaLogDa"] = "0.7" }));
        var row = ResinSummary.Create([new BatchReportEntry(project, new RunRecord { Status = "Completado" }, results)]).Rows.Single();
        Assert.Equal("Métodos distintos: Umbral 0,5 %; Sin umbral (histórico)", row["Criterio σ"]);
        Assert.Equal("—", row["σ (Da)"]);
    }

    [Fact]
    public async Task BatchExportWritesTwoWordDocuments()
    {
        var batch = await MakeBatchAsync(_dir);
        await BatchExport.WriteAsync(batch.OutputDirectory, batch.Entries);
        // Opens each .docx read-only and returns the plain text of its body.
        string Text(string path) { using var document = WordprocessingDocument.Open(path, false); return document.MainDocumentPart!.Document!.Body!.InnerText; }
        var report = Text(batch.ReportPath);
        Assert.Contains("r2 · exp. 10-12", report);
        Assert.Contains("PeakLabel", report);
        Assert.Contains("ResinA", Text(batch.SummaryReportPath));
        Assert.Contains(ResinSummaryPresentation.GroupingNote(UiText.Language), Text(batch.SummaryReportPath));
        // No *.tmp file may remain in the output folder after the export.
        Assert.Empty(Directory.GetFiles(batch.OutputDirectory, "*.tmp"));
    }
}
