/*
 * Tests the flow paths that reuse a full native analysis: molecular results computed from a saved
 * control-diffusion link, and manual component revision of a finished run. Project builds a
 * one-peak project over experiments 1–12 with the fixture's 0.3 coefficient and an output root.
 * The control tests first save a link with ControlDiffusionService.SaveAsync.
 * ControlMolecularService.CalculateAsync then runs the ramp from that link's folder and checks the
 * recorded origin. The revision test computes, snapshots the project, and revises twice through
 * ComponentRevisionService, checking what ResultLoader and DistributionArchive then follow.
 */
using System.Globalization;
using PelbeTor.Core;
using PelbeTor.Tests.Spectra;

namespace PelbeTor.Tests.Flow;

public class ControlAndRevisionTests
{
    // b = (g/100)²·1e9/0.3 as the fixture makes it.
    static AnalysisProject Project(string root, string output, double ppm = 7.0)
    {
        var project = new AnalysisProject { Name = "p", SampleName = "s" };
        project.Sample.DataRoot = root; project.Sample.ExperimentExpression = "1-12";
        var axis = new BrukerSpectrumService().Load(root, 1, 1).Ppm;
        project.Sample.Peaks.Add(new PeakSelection { Label = "P1", Ppm = ppm, SpectrumIndex = Enumerable.Range(0, axis.Length).MinBy(i => Math.Abs(axis[i] - ppm)) + 1 });
        project.Settings.CustomCalibration = new CalibrationProfile { Name = "t", Source = "fixture", ProbeName = "t", PulseProgram = "stebpgp1s1d", GradientShape = "SMSQ10.100", Coefficient = 0.3 };
        project.Settings.OutputRoot = output;
        return project;
    }

    /// <summary>
    /// Observed D of the first summary row, used as the single peak's result.
    /// </summary>
    static double D(ResultBundle r) => NativeAnalysisService.Read(r.Summary.Rows[0], "AverageObservedDiffusion_1e9m2s");

    [Fact]
    public async Task CalculateAsync_runs_each_control_ramp_as_a_full_result_with_a_verifiable_origin()
    {
        var control = BrukerFixture.DiffusionRamp([(7.0, 0.8, 1)], 0.3, noise: 1e-3);
        var template = Project(control, BrukerFixture.TempDir());
        var request = new FlowInput(control, template.Settings, [AnalysisRunner.Clone(template.Sample)], 0.035, null);
        // The study's key comes from the request, and its recorded source is the hash of
        // experiment 1's acqus.
        var study = new FlowStudy(request, ConvectionDataService.Key(request), [], [ConvectionDataService.Source(Path.Combine(control, "1", "acqus"))]);
        var audit = new FlowAudit(FlowAudit.CurrentSchema, DateTimeOffset.UtcNow, study, [], [], "");
        var result = new ControlDiffusionResult("P1", "/source", 7.0, study.ConfigurationKey, control, 7.0, study.ConfigurationKey, 0.8, 0.01, ["R1"], "same preparation, checked region", DateTimeOffset.UtcNow);
        // The same audit stands for both source and control, so the link holds matching
        // configuration keys.
        var link = await ControlDiffusionService.SaveAsync(result, audit, audit, BrukerFixture.TempDir(), default);

        var batch = await ControlMolecularService.CalculateAsync(template, link.Folder, null, default);

        var entry = Assert.Single(batch.Entries);
        Assert.Equal("Completado", entry.Run.Status);
        Assert.Equal(0.8, D(entry.Results!), 0.04);
        // The recorded origin must verify, and its candidate keys plus source fingerprint must
        // authenticate, for the test to pass.
        MolecularOriginVerification.Verify(entry.Project.ControlMolecularOrigin!);
        PelbeTor.Core.History.CalibrationMolecularOrigin.Authenticate([.. entry.Project.ControlMolecularOrigin!.CandidateKeys, entry.Project.ControlMolecularOrigin.SourceFingerprint]);
        // Reloads the batch from disk, so the saved entry must give the same D as the in-memory
        // one.
        var loaded = await new BatchResultService().LoadAsync(batch.Folder, "p", false);
        Assert.Equal(0.8, D(Assert.Single(loaded!.Entries).Results!), 0.04);
    }

    [Fact]
    public async Task CalculateAsync_reads_the_control_at_its_own_line_not_at_the_source_point()
    {
        // The source selected 6.5 ppm; in the control the reviewed line sits at 7.0 ppm (D = 0.8)
        // and 6.5 ppm holds another population (D = 3).
        var control = BrukerFixture.DiffusionRamp([(7.0, 0.8, 1), (6.5, 3.0, 1)], 0.3, noise: 1e-3);
        // The template selects 6.5 ppm, where the control holds the faster D = 3 population.
        var template = Project(control, BrukerFixture.TempDir(), 6.5);
        var source = new FlowInput(BrukerFixture.TempDir(), template.Settings, [AnalysisRunner.Clone(template.Sample)], 0.035, null);
        // Maps the source's 6.5 ppm selection to the reviewed 7.0 ppm line of the control.
        var request = ControlDiffusionService.ControlInput(source, control, 6.5, 7.0);
        var study = new FlowStudy(request, ConvectionDataService.Key(request), [], [ConvectionDataService.Source(Path.Combine(control, "1", "acqus"))]);
        var audit = new FlowAudit(FlowAudit.CurrentSchema, DateTimeOffset.UtcNow, study, [], [], "");
        var result = new ControlDiffusionResult("P1", source.DataRoot, 6.5, study.ConfigurationKey, control, 7.0, study.ConfigurationKey, 0.8, 0.01, ["R1"], "same preparation, checked region", DateTimeOffset.UtcNow);
        var link = await ControlDiffusionService.SaveAsync(result, audit, audit, BrukerFixture.TempDir(), default);

        var batch = await ControlMolecularService.CalculateAsync(template, link.Folder, null, default);

        // A D near 0.8 rather than 3 shows the control was read at 7.0 ppm.
        Assert.Equal(0.8, D(Assert.Single(batch.Entries).Results!), 0.04);
    }

    [Fact]
    public async Task ReviseAsync_selects_the_chosen_population_and_the_loader_follows_it()
    {
        // Two populations share 7.0 ppm, so the single peak's distribution holds a slow and a fast
        // component.
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.3, 1), (7.0, 3.0, 1)], 0.3, noise: 1e-4);
        var output = Path.Combine(root, "out");
        var project = Project(root, output);
        new NativeAnalysisService().Compute(project, AnalysisRunner.CreateJob(project, new RunRecord { RunId = Guid.NewGuid(), OutputDirectory = output }));
        await new ProjectStore().SaveAsync(project, Path.Combine(output, ResultFiles.ProjectSnapshot));
        // Kept to show that revisions leave the original summary byte for byte unchanged.
        var summary = File.ReadAllBytes(Path.Combine(output, ResultFiles.Summary));

        // Returns the revision's folder; Load on the original output then resolves to that folder,
        // as the next check shows.
        var slow = await new ComponentRevisionService().ReviseAsync(output, [1], "", "");
        var first = ResultLoader.Load(output);
        Assert.Equal(slow, first.OutputDirectory);
        Assert.Equal("1", first.Summary.Rows[0]["SelectedComponentNumber"]);
        Assert.Equal("manual", first.Summary.Rows[0]["ComponentSelectionPolicy"]);
        Assert.Equal(0.3, D(first), 0.05);
        Assert.Contains("Assigned_Pico1_C1", first.ComponentDistributions.Columns);

        // The second revision picks the fast component and marks the only signal as excluded.
        await new ComponentRevisionService().ReviseAsync(output, [2], "", "", includedSignals: [false]);
        var second = ResultLoader.Load(output);
        Assert.Equal(3.0, D(second), 0.4);
        Assert.False(ResinSummary.IsIncluded(second.Summary.Rows[0]));
        Assert.Equal(summary, File.ReadAllBytes(Path.Combine(output, ResultFiles.Summary)));
        // Component 7 does not exist, so the revision is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => new ComponentRevisionService().ReviseAsync(output, [7], "", ""));

        // The archive keeps a single record for P1, pointing to the latest revision.
        var record = Assert.Single(DistributionArchive.Load(output));
        Assert.Equal(("P1", 1, Path.GetFullPath(output)), (record.Signal, record.PeakNumber, record.Folder));
        Assert.Equal(second.OutputDirectory, record.Results.OutputDirectory);
        Assert.NotNull(record.Contract);
    }
}
