/*
 * Runs the DOSY pipeline end to end on synthetic Bruker-style diffusion ramps with known D. Each
 * run uses the shared Project and Options fixture and checks that each ppm column peaks at its
 * made D under several inversion algorithms. Other tests cover saved folders and their reloads,
 * reprocessing into a new revision, the attenuation screen's routes, the reference engine, local
 * signal analysis, and manifest checks that refuse changed inputs. The last two tests exercise the
 * linear diagnostic that proposes a D range and reading D back from saved monoexponential tables.
 */
using System.IO;
using PelbeTor.Core;
using PelbeTor.Tests.Spectra;

namespace PelbeTor.Tests.Dosy;

public class DosyMapTests
{
    /// <summary>
    /// The same coefficient generates the ramps, sits in the calibration profile and scales B
    /// below, so D values read back should equal the made ones.
    /// </summary>
    const double Coefficient = 0.3;

    static AnalysisProject Project(string root)
    {
        var project = new AnalysisProject { Name = "p", SampleName = "resin" };
        // Experiments 1 to 12 are read, with processing number 1. Several tests later touch the
        // acqus files in folders "1" and "2" to change the input.
        project.Sample.DataRoot = root; project.Sample.ExperimentExpression = "1-12"; project.Sample.ProcessNumber = 1;
        project.Settings.CustomCalibration = new CalibrationProfile
        {
            Name = "test", Source = "fixture", ProbeName = "test", PulseProgram = "stebpgp1s1d", GradientShape = "SMSQ10.100", Method = "reference", Coefficient = Coefficient,
        };
        // Results go under the data root; one test blanks this to show that a run refuses without
        // an output folder.
        project.Settings.OutputRoot = Path.Combine(root, "out");
        return project;
    }

    /// <summary>
    /// The 2.5–7.5 ppm window covers the 3.0, 5.0 and 7.0 ppm test positions. The 40 bins from 0.05
    /// to 20 bracket the made D values 0.5 and 2.0.
    /// </summary>
    static DosyOptions Options() => new() { MinimumPpm = 2.5, MaximumPpm = 7.5, SpectralBinPoints = 16, Bins = 40, MinimumD = 0.05, MaximumD = 20, NoiseRelative = 1e-3 };

    // The geometric-mean D of the column nearest ppm, as the window's local review reads it.
    static double PeakD(DosyMapResult map, double ppm) =>
        Math.Pow(10, DosyLocalReview.Calculate(map, Enumerable.Range(0, map.Ppm.Length).MinBy(j => Math.Abs(map.Ppm[j] - ppm))).MeanLogD!.Value);

    [Fact]
    public async Task RunAsyncPeaksEachColumnAtItsDAndSavesAFolderTheLoaderOpens()
    {
        // Two populations: one at 7.0 ppm with D 0.5 and one at 3.0 ppm with D 2.0, with low added
        // noise.
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1), (3.0, 2.0, 1)], Coefficient, noise: 1e-3);
        var map = await new DosyService().RunAsync(Project(root), Options(), null, null, CancellationToken.None);

        // Tolerance is 10 % of the made D: ±0.05 at 7.0 ppm and ±0.2 at 3.0 ppm.
        Assert.Equal(0.5, PeakD(map, 7.0), 0.5 * 0.1);
        Assert.Equal(2.0, PeakD(map, 3.0), 2.0 * 0.1);
        var loaded = await DosyService.LoadAsync(map.Folder);
        // The saved folder must reload to identical weights.
        Assert.Equal(map.Weights, loaded.Weights);
        // The provenance check must be able to hash the run's output folder under its manifest
        // hash.
        Assert.True(ScientificReviewProvenance.TryRunContentHash(new RunRecord { OutputDirectory = map.Folder, InputManifestSha256 = map.InputManifestSha256 }, out _));
    }

    [Fact]
    public async Task GridNnlsMapEndsAndPeaksAtTheMadeD()
    {
        // Forty log bins make neighbouring exponential columns nearly collinear: the active set must
        // keep small positive coefficients instead of cycling until its budget runs out.
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1), (3.0, 2.0, 1)], Coefficient, noise: 1e-3);
        // The menu id "grid:nnls" is turned into the options for that algorithm.
        var map = await new DosyService().RunAsync(Project(root), RampMapAlgorithmSelection.Apply(Options(), "grid:nnls"), null, null, CancellationToken.None);

        Assert.Equal(0.5, PeakD(map, 7.0), 0.5 * 0.1);
        Assert.Equal(2.0, PeakD(map, 3.0), 2.0 * 0.1);
    }

    [Fact]
    public async Task GridPalmaMapRunsOnTheDefaultSettingsAndPutsEachPopulationAtItsD()
    {
        // The map's noise columns have no positive first observation, which PALMA cannot scale by.
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1), (3.0, 2.0, 1)], Coefficient, noise: 1e-3);
        var map = await new DosyService().RunAsync(Project(root), RampMapAlgorithmSelection.Apply(Options(), "grid:palma"), null, null, CancellationToken.None);

        // The entropy term spreads low tails over the grid, so the population is read at its mode.
        double ModeD(double ppm) { var w = map.ColumnWeights(Column(map, ppm)); return map.MeasuredD[Array.IndexOf(w, w.Max())]; }
        Assert.Equal(0.5, ModeD(7.0), 0.5 * 0.1);
        Assert.Equal(2.0, ModeD(3.0), 2.0 * 0.1);
    }

    static int Column(DosyMapResult map, double ppm) => Enumerable.Range(0, map.Ppm.Length).MinBy(j => Math.Abs(map.Ppm[j] - ppm));

    [Fact]
    public async Task SignedV22MfChoosesTheRankOnHeldOutRowsAndPeaksAtTheMadeD()
    {
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1), (3.0, 2.0, 1)], Coefficient, noise: 1e-3);
        var options = RampMapAlgorithmSelection.Apply(Options(), "train-mf-signed-v2.2");
        // A rank of 3 is offered; the assertion below expects the held-out rows to pick 2, one per
        // population.
        options.Rank = 3;

        var map = await new DosyService().RunAsync(Project(root), options, null, null, CancellationToken.None);

        Assert.Equal(2, map.SelectedRank);
        Assert.Equal(0.5, PeakD(map, 7.0), 0.05);
        Assert.Equal(2.0, PeakD(map, 3.0), 0.2);
    }

    [Fact]
    public async Task ReprocessWritesANewScreenedRevisionAndLeavesTheOriginal()
    {
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1), (3.0, 2.0, 1)], Coefficient, noise: 1e-3);
        var service = new DosyService();
        var first = await service.RunAsync(Project(root), Options(), null, null, CancellationToken.None);
        // The original map file's bytes are captured so the test can prove reprocessing leaves
        // them untouched.
        var before = File.ReadAllBytes(Path.Combine(first.Folder, DosyService.MapFileName));
        // Adding attenuation options makes the reprocess run the screen, so the new revision
        // carries routes.
        var options = Options(); options.Attenuation = new DosyAttenuationOptions();

        var second = await service.ReprocessAsync(first, options, null, first.Project.Settings.OutputRoot, null, CancellationToken.None);

        // Reprocessing writes to a new folder, keeps the first folder's map byte for byte and
        // carries over the same input manifest hash.
        Assert.NotEqual(first.Folder, second.Folder);
        Assert.Equal(before, File.ReadAllBytes(Path.Combine(first.Folder, DosyService.MapFileName)));
        Assert.Equal(first.InputManifestSha256, second.InputManifestSha256);
        Assert.Equal("continuous", second.Attenuation!.Columns[Column(second, 7.0)].Route);
        Assert.Equal(0.5, PeakD(second, 7.0), 0.05);
        // A column the screen left out carries no weight.
        Assert.All(second.Attenuation.Columns.Where(c => c.Route is "noise" or "masked" or "omitted"), c => Assert.All(second.ColumnWeights(c.Index), w => Assert.Equal(0, w)));
        Assert.Equal(second.Weights, (await DosyService.LoadAsync(second.Folder)).Weights);
    }

    [Fact]
    public async Task TheScreenRoutesDecayNoiseAndExclusionAndItsSourceIsVerifiedAgainstTheManifest()
    {
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1), (3.0, 2.0, 1)], Coefficient, noise: 1e-3);
        // The exclusion 2.9–3.1 covers the 3.0 ppm population, so that column must come out as
        // "masked".
        var options = Options(); options.Exclusions = [new(2.9, 3.1)];
        var map = await new DosyService().RunAsync(Project(root), options, null, null, CancellationToken.None);

        var report = DosyAttenuationScreen.Analyze(map, new DosyAttenuationOptions(), CancellationToken.None);

        Assert.Equal("continuous", report.Columns[Column(map, 7.0)].Route);
        // 5.0 ppm holds no population and is routed as noise.
        Assert.Equal("noise", report.Columns[Column(map, 5.0)].Route);
        Assert.Equal("masked", report.Columns[Column(map, 3.0)].Route);
        // The screen adds one preview marker to the project for every ppm column.
        Assert.Equal(map.Ppm.Length, map.Project.SpectrumMarkers.Count(m => m.DisplayRole == SpectrumMarkerRole.DosyAttenuationPreview));
        // Verify rebuilds the screen's projection source from the raw data and checks it against
        // the manifest.
        var source = ProjectionRecovery.Verify(report.ProjectionModel, map);
        int point = report.Lines[Column(map, 7.0)].Index;
        Assert.Equal(7.0, source.Centers[point], 0.1);
        // The source signal at the 7.0 ppm point must fall from the first observation to the last,
        // as a decay does.
        Assert.True(source.SignalAt(point).First() > source.SignalAt(point).Last());

        // One appended newline in experiment 1's acqus changes the input files, so Verify must now
        // refuse.
        File.AppendAllText(Path.Combine(root, "1", "acqus"), "\n");
        Assert.Throws<InvalidDataException>(() => ProjectionRecovery.Verify(report.ProjectionModel, map));
    }

    [Fact]
    public async Task ALimitedDecayGoesToTheDiscreteRouteOrIsOmittedAsThePolicySays()
    {
        // A fast signal leaves only a few points above noise.
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1), (5.0, 40, 1)], Coefficient, noise: 1e-3);
        var map = await new DosyService().RunAsync(Project(root), Options(), null, null, CancellationToken.None);
        int fast = Column(map, 5.0);

        // The same column is screened under two policies for limited decays.
        var discrete = DosyAttenuationScreen.Analyze(map, new DosyAttenuationOptions { LimitedMethod = "dome-s" }, CancellationToken.None).Columns[fast];
        var omitted = DosyAttenuationScreen.Analyze(map, new DosyAttenuationOptions { LimitedMethod = "omit" }, CancellationToken.None).Columns[fast];

        // The dome-s policy sends the column to a discrete route and records few_useful_points as
        // the reason.
        Assert.Equal("few_useful_points", discrete.Reason);
        Assert.Contains(discrete.Route, new[] { "discrete", "discrete_candidate" });
        // The omit policy drops the same column.
        Assert.Equal("omitted", omitted.Route);
    }

    [Fact]
    public async Task TheReferenceEngineRunsTheCoreScriptAndRefusesWithoutOne()
    {
        // A tenfold lower noise than the other runs.
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1), (3.0, 2.0, 1)], Coefficient, noise: 1e-4);
        var options = Options(); options.Engine = "reference";
        // The core script is looked up in a stubs folder five levels above the test binaries and
        // must be found.
        var core = DosyService.LocateCore(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
        Assert.NotNull(core);

        var map = await new DosyService().RunAsync(Project(root), options, core, null, CancellationToken.None);

        Assert.Equal(0.5, PeakD(map, 7.0), 0.05);
        // The method name records that the reference engine produced the map.
        Assert.StartsWith("reference:", map.EffectiveMethod);
        // The same reference options with no core supplied must refuse rather than fall back to
        // another engine.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new DosyService().RunAsync(Project(root), options, null, null, CancellationToken.None));
    }

    [Fact]
    public async Task ALocalSignalAgreesWithItsMapColumn()
    {
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1)], Coefficient, noise: 1e-3);
        var map = await new DosyService().RunAsync(Project(root), Options(), null, null, CancellationToken.None);

        var local = new LocalSignalAnalysis().Calculate(map, Column(map, 7.0), CancellationToken.None);

        // On failure the assertion message shows the comparison as described in English.
        Assert.False(local.Comparison.RequiresReview, local.Describe("en"));
        // The centre at the local weight maximum must be D 0.5, within 0.1.
        Assert.Equal(0.5, local.DistributionContract!.Centers[Array.IndexOf(local.Weights, local.Weights.Max())]!.Value, 0.1);
        Assert.Equal(map.MeasuredD, local.MeasuredD);
        // The map's forward model accepts the local analysis's observed vector.
        Assert.NotNull(map.ForwardModel!.WithObserved(local.Observed).Observed);
        // A one-value observation does not fit the forward model's size and is rejected.
        Assert.Throws<InvalidDataException>(() => map.ForwardModel.WithObserved([1.0]));
    }

    [Fact]
    public async Task AMapNeedsAResultsFolderAndAReprocessAnUntouchedManifest()
    {
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1)], Coefficient, noise: 1e-3);
        var project = Project(root);
        var map = await new DosyService().RunAsync(project, Options(), null, null, CancellationToken.None);
        // One extra space in the saved manifest changes its hash, so reprocessing must refuse.
        File.AppendAllText(Path.Combine(map.Folder, DosyService.ManifestFileName), " ");
        await Assert.ThrowsAsync<InvalidDataException>(() => new DosyService().ReprocessAsync(map, Options(), null, project.Settings.OutputRoot, null, CancellationToken.None));

        // With an empty output root there is nowhere to write the map, and the run refuses.
        project.Settings.OutputRoot = "";
        await Assert.ThrowsAsync<InvalidOperationException>(() => new DosyService().RunAsync(project, Options(), null, null, CancellationToken.None));
    }

    [Fact]
    public async Task AReportMapKeepsTheRunsFactorsAndManifestAndRefusesChangedOriginals()
    {
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1)], Coefficient, noise: 1e-3);
        var project = Project(root);
        var runFolder = Path.Combine(root, "run");
        // The manifest is built over the data root and written into the run folder. The returned
        // hash goes into the run record, as a completed run would leave it.
        var manifest = await new TraceabilityService().CreateInputManifestAsync(root, project.Acquisition, 1);
        var hash = await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(runFolder, DosyService.ManifestFileName), manifest);
        // The run's calibration table supplies the reference and temperature factors the report
        // map must carry: 1.2 and 1.05.
        var calibration = new CsvTable(["ReferenceFactor", "TemperatureFactor"], [new Dictionary<string, string> { ["ReferenceFactor"] = "1.2", ["TemperatureFactor"] = "1.05" }]);
        var entry = new BatchReportEntry(project, new RunRecord { Status = "Completado", OutputDirectory = runFolder, InputManifestSha256 = hash }, new ResultBundle { Calibration = calibration });

        var map = await new DosyService().RunForAutomaticReportAsync(entry, Options(), null, null, CancellationToken.None);

        // The map keeps both factors and the run's manifest hash, rather than recomputing them.
        Assert.Equal((1.2, 1.05, hash), (map.ReferenceFactor, map.TemperatureFactor, map.InputManifestSha256));
        Assert.Equal(0.5, PeakD(map, 7.0), 0.05);
        // Changing experiment 2 after the manifest was written makes the same entry refuse.
        File.AppendAllText(Path.Combine(root, "2", "acqus"), "\n");
        await Assert.ThrowsAsync<InvalidDataException>(() => new DosyService().RunForAutomaticReportAsync(entry, Options(), null, null, CancellationToken.None));
    }

    [Fact]
    public async Task AutomaticSupportAppliesTheDiagnosticRangeAndKeepsTheRequestedOne()
    {
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1), (3.0, 2.0, 1)], Coefficient, noise: 1e-3);
        // Enabling automatic support lets the run narrow the D range before inverting.
        var options = Options(); options.AutomaticSupport = new();

        var map = await new DosyService().RunAsync(Project(root), options, null, null, CancellationToken.None);

        // The review keeps the originally requested 0.05–20 with 40 bins.
        Assert.Equal((0.05, 20.0, 40), (map.AutomaticSupportReview!.RequestedMinimumD, map.AutomaticSupportReview.RequestedMaximumD, map.AutomaticSupportReview.RequestedBins));
        // The applied range is narrowed, but still brackets the made D values 0.5 and 2.0.
        Assert.InRange(map.Options.MinimumD, 0.05, 0.5);
        Assert.InRange(map.Options.MaximumD, 2.0, 20);
        // The first grid point equals the applied minimum, so the grid was rebuilt on the narrowed
        // range.
        Assert.Equal(map.Options.MinimumD, map.MeasuredD[0], 1e-9);
        Assert.Equal(2.0, PeakD(map, 3.0), 0.2);
    }

    /// <summary>
    /// Twelve b values in s/m². For i = 0 this is 0.0025e9 / 0.3 ≈ 8.3e6, and for i = 11 it is
    /// 0.9025e9 / 0.3 ≈ 3.0e9.
    /// </summary>
    static double[] B => Enumerable.Range(0, 12).Select(i => (0.0025 + i * 0.9 / 11) * 1e9 / Coefficient).ToArray();

    [Fact]
    public void TheLinearDiagnosticBracketsTheMadeDAndRefusesAnUnresolvedSignal()
    {
        // Noise-free decays for D 0.5 and 2.0. At the last b these fall to about exp(−1.5) ≈ 0.22
        // and exp(−6.0) ≈ 0.0024.
        double[][] signals = [B.Select(b => Math.Exp(-b * 0.5e-9)).ToArray(), B.Select(b => Math.Exp(-b * 2e-9)).ToArray()];

        var proposal = SampleDiffusionLinearDiagnostic.Suggest(B, signals, 0.01, 10, [7.0, 3.0]);

        Assert.True(proposal.CanApply);
        Assert.InRange(proposal.SuggestedMinimumMeasuredD, 0.1, 0.5);
        Assert.InRange(proposal.SuggestedMaximumMeasuredD, 2.0, 10);
        // The proposal must accept the very inputs it was made from.
        proposal.VerifyInputs(B, signals, [7.0, 3.0]);
        // Started from the same signals, the planner must reproduce the proposed range and count
        // both signals as eligible.
        var start = AdaptiveDiffusionSupportPlanner.StartSignals(B, signals, [7.0, 3.0], 0.01, 10, 64, new(), "h", 2, CancellationToken.None, false);
        Assert.Equal((proposal.SuggestedMinimumMeasuredD, proposal.SuggestedMaximumMeasuredD, 2), (start.InitialMinimumD, start.InitialMaximumD, start.EligibleSampleSignals));

        // A signal that rises with b (to about 1.3 at the last b) has no decay to resolve.
        double[][] rising = [B.Select(b => 1 + b * 1e-10).ToArray()];
        // With one resolvable and one rising signal, the proposal cannot be applied and carries
        // exactly one warning.
        var unresolved = SampleDiffusionLinearDiagnostic.Suggest(B, [signals[0], rising[0]], 0.01, 10, [7.0, 1.0]);
        Assert.False(unresolved.CanApply);
        Assert.Single(unresolved.Warnings);
        // With only the rising signal, the planner refuses to start.
        Assert.Throws<InvalidOperationException>(() => AdaptiveDiffusionSupportPlanner.StartSignals(B, rising, [1.0], 0.01, 10, 64, null, "h", 1, CancellationToken.None, true));
    }

    [Fact]
    public void SavedMonoFitsRecoverDFromTheSavedAttenuationTable()
    {
        var folder = BrukerFixture.TempDir();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // b is converted to s/mm² (1 m² = 1e6 mm²), and the signal decays with D 0.8e-9 m²/s. "R"
        // with the invariant culture writes doubles so they parse back to the same value.
        var rows = B.Select(b => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
        {
            ["B_s_mm2"] = (b / 1e6).ToString("R", inv), ["Signal_Pico1"] = Math.Exp(-b * 0.8e-9).ToString("R", inv), ["Fit_Pico1"] = "",
        }).ToArray();
        var results = new ResultBundle
        {
            Attenuations = new CsvTable(["B_s_mm2", "Signal_Pico1", "Fit_Pico1"], rows),
            Calibration = new CsvTable(["TotalCorrectionFactor", "OutputTemperatureK"], [new Dictionary<string, string> { ["TotalCorrectionFactor"] = "1.25", ["OutputTemperatureK"] = "298" }]),
        };
        var project = new AnalysisProject { SampleName = "resin" };
        project.Sample.DataRoot = folder; project.Sample.ExperimentExpression = "1-12"; project.Settings.MolecularCalibration = "ps";
        var entry = new BatchReportEntry(project, new RunRecord { Status = "Completado", OutputDirectory = folder }, results);

        var view = SavedMonoexponentialResults.Create([entry]);

        var fit = Assert.Single(view.Entries);
        // D is refitted from the saved table to within 1e-6, both measured and corrected.
        Assert.Equal(0.8, fit.MeasuredD!.Value, 1e-6);
        Assert.Equal(1.0, fit.CorrectedD!.Value, 1e-6);
        Assert.True(fit.CanAggregate);
        Assert.Null(fit.CentralMassDa); // no published constants ship for the model yet
        // The summary counts this single entry.
        Assert.Equal("1", view.Summary.Rows[0]["SavedFits"]);

        // A table whose b column holds a non-number is rejected rather than skipped.
        var torn = new BatchReportEntry(project, entry.Run, new ResultBundle { Attenuations = new CsvTable(["B_s_mm2", "Signal_Pico1"], [new Dictionary<string, string> { ["B_s_mm2"] = "x", ["Signal_Pico1"] = "1" }]) });
        Assert.Throws<InvalidDataException>(() => SavedMonoexponentialResults.Create([torn]));
    }
}
