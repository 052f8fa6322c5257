using System.Text.Json;
using PelbeTor.Core;
using PelbeTor.Core.History;

namespace PelbeTor.Tests.Project;

public sealed class ResultsTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "pelbetor-results-" + Guid.NewGuid().ToString("N"));
    public ResultsTests() => Directory.CreateDirectory(_dir);
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A result folder with the peak-summary columns of result-tables.md, one row per signal.</summary>
    internal static string MakeResult(string folder, params Dictionary<string, string>[] rows)
    {
        Directory.CreateDirectory(folder);
        string[] columns = ["PeakLabel", "PeakNumber", "SelectedComponentNumber", "ResinSignalRole", "IncludedInResinSummary", "QualityBlocked",
            "AverageObservedDiffusion_1e9m2s", "AverageHydrodynamicRadiusAngstrom", "AverageMolecularWeightDa", "PrimaryMolecularWeightDa",
            "WeightAverageMolecularWeightDa", "PDI", "SigmaLogFilteredDa", "SigmaLogDa", "MomentRelativeThreshold"];
        var full = rows.Select((r, i) => (IReadOnlyDictionary<string, string>)columns.ToDictionary(c => c, c => r.GetValueOrDefault(c,
            c switch { "PeakNumber" => (i + 1).ToString(), "SelectedComponentNumber" => "0", "ResinSignalRole" => "resin", "IncludedInResinSummary" => "1", "QualityBlocked" => "0", _ => "" }))).ToArray();
        BatchExport.WriteCsvAsync(Path.Combine(folder, ResultFiles.Summary), new CsvTable(columns, full)).GetAwaiter().GetResult();
        BatchExport.WriteCsvAsync(Path.Combine(folder, ResultFiles.Calibration), new CsvTable(["TotalCorrectionFactor"], [new Dictionary<string, string> { ["TotalCorrectionFactor"] = "1" }])).GetAwaiter().GetResult();
        return folder;
    }

    internal static Dictionary<string, string> Signal(string label, params (string Column, string Value)[] cells)
        => new[] { ("PeakLabel", label) }.Concat(cells).ToDictionary(c => c.Item1, c => c.Item2);

    internal static Dictionary<string, string> Measured(string label, string d, string rh, string mw, string pdi, string sigma)
        => Signal(label, ("AverageObservedDiffusion_1e9m2s", d), ("AverageHydrodynamicRadiusAngstrom", rh), ("WeightAverageMolecularWeightDa", mw),
            ("AverageMolecularWeightDa", mw), ("PDI", pdi), ("SigmaLogFilteredDa", sigma), ("MomentRelativeThreshold", "0.005"));

    /// <summary>A batch folder as a batch run leaves it: batch_runs.json and, per ramp, a result folder with its project snapshot.</summary>
    internal static async Task<BatchResultSnapshot> MakeBatchAsync(string dir)
    {
        var batch = Path.Combine(dir, "batch");
        var runs = new List<RunRecord>();
        async Task Ramp(string name, string dataRoot, string status, params Dictionary<string, string>[] rows)
        {
            var folder = Path.Combine(batch, name);
            if (rows.Length > 0) MakeResult(folder, rows); else Directory.CreateDirectory(folder);
            var project = new AnalysisProject { Name = "Lote", SampleName = name };
            project.Sample.DataRoot = dataRoot; project.Sample.ExperimentExpression = "10-12";
            await new ProjectStore().SaveAsync(project, Path.Combine(folder, ResultFiles.ProjectSnapshot));
            runs.Add(new RunRecord { RunId = Guid.NewGuid(), SampleName = name, Status = status, OutputDirectory = folder });
        }
        await Ramp("r1", "/data/ResinA", "Completado",
            Measured("A", "1", "2", "1000", "1.2", "0.3"),
            Signal("B", ("IncludedInResinSummary", "0"), ("AverageObservedDiffusion_1e9m2s", "9")),
            Signal("S", ("ResinSignalRole", "solvent"), ("AverageObservedDiffusion_1e9m2s", "9")),
            Signal("Q", ("QualityBlocked", "1"), ("AverageObservedDiffusion_1e9m2s", "9")));
        await Ramp("r2", "/data/ResinA", "Completado",
            Measured("A", "2", "4", "1200", "1.4", "0.5"),
            Signal("E", ("AverageObservedDiffusion_1e9m2s", "3"), ("AverageHydrodynamicRadiusAngstrom", "6")));
        await Ramp("r3", "/data/ResinB", "Pendiente");
        await File.WriteAllTextAsync(Path.Combine(batch, ResultFiles.BatchRuns), JsonSerializer.Serialize(runs, JsonDefaults.Options));
        return (await new BatchResultService().LoadAsync(batch, "Lote"))!;
    }

    [Fact]
    public void MembershipApplyChangesOnlyMatchingPeaksAndRespectsOverwrite()
    {
        var results = ResultLoader.Load(MakeResult(Path.Combine(_dir, "run"), Signal("A", ("IncludedInResinSummary", "0")), Signal("B", ("IncludedInResinSummary", "1"))));
        var source = new SampleConfiguration { DataRoot = "/d/r", ExperimentExpression = "10-12", ProcessNumber = 1 };
        var target = new SampleConfiguration { DataRoot = "/d/r/", ExperimentExpression = "10,11,12", ProcessNumber = 1,
            Peaks = [new PeakSelection { Label = " a " }, new PeakSelection { Label = "B", IncludedInResinSummary = false }, new PeakSelection { Label = "C" }] };
        Assert.Equal(0, SummaryMembershipService.Apply(target, new SampleConfiguration { DataRoot = "/d/r", ExperimentExpression = "10-13" }, results, results.OutputDirectory, true));
        Assert.Equal(1, SummaryMembershipService.Apply(target, source, results, results.OutputDirectory, overwrite: false));
        Assert.Equal([false, false, true], target.Peaks.Select(p => p.IncludedInResinSummary));
        Assert.Equal(1, SummaryMembershipService.Apply(target, source, results, results.OutputDirectory, overwrite: true));
        Assert.Equal([false, true, true], target.Peaks.Select(p => p.IncludedInResinSummary));
        var unlabelled = ResultLoader.Load(MakeResult(Path.Combine(_dir, "unlabelled"), Signal(" ")));
        Assert.Contains("unlabelled", Assert.Throws<InvalidDataException>(() => SummaryMembershipService.Apply(target, source, unlabelled, unlabelled.OutputDirectory, true)).Message);
    }

    [Fact]
    public void ReadForRampTakesAgreeingTitlesFlagsConflictsAndSuggestsOutsideTheRamp()
    {
        NumericExperimentInfo Exp(int n, string title) => new() { Number = n, Title = title };
        var sample = new SampleConfiguration { ExperimentExpression = "10-12", PreparationConfirmedUtc = DateTimeOffset.UtcNow, PreparationRequiresReview = false };
        PreparationService.ReadForRamp(sample, [Exp(10, "PS 10,5 mg en 600 mg CDCl3"), Exp(11, "PS 10.5 mg / total 610.5 mg"), Exp(12, "dosy"), Exp(30, "PS 3 mg 400 mg")]);
        Assert.Equal((10.5, 600.0, "ramp-title", "title exp. 10"), (sample.SoluteMassMg, sample.SolventMassMg, sample.PreparationSourceKind, sample.PreparationSource));
        Assert.Equal(2, sample.PreparationObservations.Count);
        Assert.True(sample.PreparationRequiresReview);
        Assert.Null(sample.PreparationConfirmedUtc);

        PreparationService.ReadForRamp(sample, [Exp(10, "PS 10,5 mg en 600 mg"), Exp(12, "PS 11 mg 610 mg total")]);
        Assert.Equal((10.5, 600.0), (sample.SoluteMassMg, sample.SolventMassMg));
        Assert.Equal(2, sample.PreparationConflictingTitles.Count);
        Assert.Equal("", sample.PreparationSourceKind);

        var outside = new SampleConfiguration { ExperimentExpression = "20-22" };
        PreparationService.ReadForRamp(outside, [Exp(10, "PS 10 mg 600 mg"), Exp(24, "PS 5 mg, total 505 mg"), Exp(21, "5 mg only")]);
        Assert.Equal((5.0, 500.0, "suggested-title", 24), (outside.SoluteMassMg, outside.SolventMassMg, outside.PreparationSourceKind, outside.PreparationObservations.Single().Experiment));
    }

    [Fact]
    public void ControlOriginAuthenticatesOnlyWithItsFingerprintAmongTheCandidates()
    {
        CalibrationMolecularOrigin.Authenticate(["source", "CONTROL", "control"]);
        Assert.Throws<InvalidDataException>(() => CalibrationMolecularOrigin.Authenticate(["source", "control", "other"]));
        Assert.Throws<InvalidDataException>(() => CalibrationMolecularOrigin.Authenticate(["", ""]));
    }

    [Fact]
    public void NormalSp4CalibrationNeedsACompletedRunWithItsOwnPrimaryReference()
    {
        RunRecord Run(string name, AnalysisJob? job, string status = "Completado")
        {
            var folder = Path.Combine(_dir, name); Directory.CreateDirectory(folder);
            if (job is not null) File.WriteAllText(Path.Combine(folder, ResultFiles.Job), JsonSerializer.Serialize(job, JsonDefaults.Options));
            return new RunRecord { Status = status, OutputDirectory = folder };
        }
        AnalysisJob Job(bool primary) => new() { References = [new AnalysisJobReference { Label = "TTMS", IsPrimary = primary }] };
        Assert.True(RunCompatibility.NormalSp4Calibration(Run("own", Job(true))));
        Assert.False(RunCompatibility.NormalSp4Calibration(Run("secondary", Job(false))));
        Assert.False(RunCompatibility.NormalSp4Calibration(Run("pending", Job(true), "Pendiente")));
        Assert.False(RunCompatibility.NormalSp4Calibration(Run("nojob", null)));
    }

    [Fact]
    public void LoadFollowsTheActiveRevisionAndFallsBackWithoutOne()
    {
        var original = MakeResult(Path.Combine(_dir, "run"), Signal("A", ("PDI", "1.5")));
        Assert.Equal("1.5", ResultLoader.Load(original).Summary.Rows[0]["PDI"]);
        var revision = MakeResult(Path.Combine(original, ComponentRevisionService.RevisionsFolder, "revision_1"), Signal("A", ("PDI", "1.2")));
        File.WriteAllText(Path.Combine(original, ResultFiles.ActiveComponentRevision), "{\"revision\":\"revision_1\"}");
        var loaded = ResultLoader.Load(original);
        Assert.Equal("1.2", loaded.Summary.Rows[0]["PDI"]);
        Assert.Equal(Path.GetFullPath(revision), loaded.OutputDirectory);
        Assert.Equal("1.5", ResultLoader.LoadExact(original).Summary.Rows[0]["PDI"]);
        File.WriteAllText(Path.Combine(original, ResultFiles.ActiveComponentRevision), "{\"revision\":\"gone\"}");
        Assert.Throws<DirectoryNotFoundException>(() => ResultLoader.Load(original));
    }

    [Fact]
    public async Task ControlImagesAreDrawnFromAVerifiedControlOnly()
    {
        var data = Path.Combine(_dir, "fid"); File.WriteAllText(data, "control data");
        FlowAudit Audit(string key, params double[] ppms) => new(FlowAudit.CurrentSchema, DateTimeOffset.UtcNow,
            new FlowStudy(new FlowInput("/data/control", new AnalysisSettings(), [], 0.05, null), key, [], [ConvectionDataService.Source(data)]),
            ppms.Select(ppm => new FlowDiagnosis(new FlowSignal("CH " + ppm, ppm, false, [new FlowRamp("exp 10-12", "10-12", 50, [0, 1, 2], [1, 0.5, ppm / 34], null, [1, 0.5, 0.25], 0.01, true, "", true)]),
                "stable", "diffusion_only", [], null, [], [], null, null)).ToArray(), [], "");
        var result = new ControlDiffusionResult("CH", "/data/source", 1.3, "source-key", "/data/control", 3.4, "control-key", 0.5, 0.01, ["exp 10-12"], "same preparation", DateTimeOffset.UtcNow);
        var link = await ControlDiffusionService.SaveAsync(result, Audit("source-key", 1.3), Audit("control-key", 1.3, 3.4), _dir, CancellationToken.None);
        var project = new AnalysisProject { ControlMolecularOrigin = new CalibrationMolecularOrigin { ControlFolder = link.Folder } };
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "result")).FullName;
        ResultLoader.EnsureControlImages(project, folder);
        Assert.StartsWith("<svg", File.ReadAllText(Path.Combine(folder, "control_trend.svg")).TrimStart());
        // The echoes drawn are those of the control signal nearest the result's control ppm (3.4 → last echo 0.1).
        Assert.Contains(">0.1<", File.ReadAllText(Path.Combine(folder, "control_echoes.svg")));
        File.WriteAllText(data, "changed");
        Assert.Throws<InvalidDataException>(() => ResultLoader.EnsureControlImages(project, folder));
    }
}
