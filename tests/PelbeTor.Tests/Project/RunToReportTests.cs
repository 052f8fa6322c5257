/*
 * Computes a synthetic two-signal ramp into a run folder and then feeds that folder to later jobs.
 * These are the resin summary, a PDF report, the saved quality audit and a component revision.
 * Each job is checked for a usable output.
 */
using System.IO;
using System.Text.Json;
using PelbeTor.Core;
using PelbeTor.Tests.Spectra;

namespace PelbeTor.Tests.Project;

/// <summary>The folder that "Run analysis" writes is the one every later job reads: summary, report, audit, revision.</summary>
public class RunToReportTests
{
    [Fact]
    public async Task AComputedFolderFeedsTheSummaryTheReportTheAuditAndTheRevision()
    {
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1), (3.0, 2.0, 1)], 0.3, noise: 1e-3);
        var output = Path.Combine(root, "out", "run");
        var project = new AnalysisProject { Name = "p", SampleName = "s" };
        project.Sample.DataRoot = root; project.Sample.ExperimentExpression = "1-12"; project.Sample.ProcessNumber = 1;
        var axis = new BrukerSpectrumService().Load(root, 1, 1).Ppm;
        foreach (var (label, ppm) in new[] { ("A", 7.0), ("B", 3.0) })
            project.Sample.Peaks.Add(new PeakSelection { Label = label, Ppm = ppm, SpectrumIndex = Enumerable.Range(0, axis.Length).MinBy(i => Math.Abs(axis[i] - ppm)) + 1, Enabled = true });
        project.Settings.CustomCalibration = new CalibrationProfile { Name = "t", Source = "fixture", ProbeName = "t", PulseProgram = "stebpgp1s1d", GradientShape = "SMSQ10.100", Coefficient = 0.3 };
        project.Settings.MolecularCalibration = "ps";
        var run = new RunRecord { RunId = Guid.NewGuid(), OutputDirectory = output, Status = "Completado", SampleName = "s" };
        new NativeAnalysisService().Compute(project, AnalysisRunner.CreateJob(project, run));
        // The snapshot and run.json are written under literal file names here, beside the computed
        // results.
        await new ProjectStore().SaveAsync(AnalysisRunner.Clone(project), Path.Combine(output, "project_snapshot.resinatonce.json"));
        File.WriteAllText(Path.Combine(output, "run.json"), JsonSerializer.Serialize(run, JsonDefaults.Options));
        var entry = new BatchReportEntry(project, run, ResultLoader.Load(output));

        // No published PS law ships, so both signals count as having no molecular response.
        var row = ResinSummary.Create([entry]).Rows.Single();
        Assert.Equal("2", row["Señales sin respuesta molecular"]);
        Assert.Equal("ps|dilute", row["Protocolo"]);
        var pdf = await new ReportExportService(null!).ExportAsync("R", [entry], ReportScope.ResinSummary, "en", root, options: new ReportMapOptions { Mode = "none", Source = "mean" });
        // The first five characters of the written file must be the PDF header.
        Assert.StartsWith("%PDF-", File.ReadAllText(pdf)[..5]);
        // The audit must return the path of a file that exists.
        Assert.True(File.Exists(await SavedQualityAudit.RunAsync([output], root, null, null, default)));

        // After revising with the list [0, 0], every summary row must have a positive selected
        // component. Two distributions must be archived.
        await new ComponentRevisionService().ReviseAsync(output, [0, 0], "", "");
        Assert.All(ResultLoader.Load(output).Summary.Rows, r => Assert.True(int.Parse(r["SelectedComponentNumber"]) > 0));
        Assert.Equal(2, DistributionArchive.Load(output).Count());
    }
}
