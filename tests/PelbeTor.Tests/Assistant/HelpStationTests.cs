/*
 * Exercises the help engine's rules, the structural region scan on a seeded CDCl3 spectrum, band
 * hypotheses and the filtering of review-based map supplements. It also covers the station
 * orchestrator's prepare/execute cycle and the text, vision and Jev clients. The client tests
 * start the Python server in StandIn on a free port, talk to it over loopback, and kill it on
 * dispose. The orchestrator test writes into a temporary directory, and its plan is tied to the
 * project's context hash. Changing the project between PrepareAsync and ExecuteAsync makes
 * execution throw.
 */
using System.Diagnostics;
using PelbeTor.Core;
using PelbeTor.Tests.Spectra;

namespace PelbeTor.Tests.Assistant;

/// <summary>Live help rules, region scan, band hypotheses, the Beatrix station and its clients against the stubs/ollama stand-in.</summary>
public sealed class HelpStationTests
{
    /// <summary>
    /// The scan compares only regions of the same nucleus and solvent, so this ¹H/CDCl3 record
    /// selects the catalogue windows used below.
    /// </summary>
    private static readonly NumericExperimentInfo Proton = new() { Number = 1, ObservedNucleus = "1H", Solvent = "CDCl3" };

    [Fact]
    public void EvaluateBlocksAProjectWithoutDataAndWarnsOnTemperature()
    {
        var empty = ScientificHelpEngine.Evaluate(new ScientificHelpContext(), "en");
        Assert.Equal(HelpSeverity.Blocked, empty[0].Severity);
        // With no data, the first finding blocks and points to page 0 of the "data" article, and a
        // "no-spectrum" guidance entry follows.
        Assert.Equal(("data", 0), (empty[0].ArticleId, empty[0].Page));
        Assert.Contains(empty, f => f.Id == "no-spectrum" && f.Severity == HelpSeverity.Guidance);
        // Every research recommendation opens a card the base holds.
        Assert.All(ResearchKnowledgeRules.Evaluate(new(), empty, "en", "unknown"), r => Assert.NotNull(ResearchKnowledge.Get(r.ArticleId)));
        Assert.NotNull(ResearchKnowledgeRules.ContextualCard(new(), empty, "en"));

        // 298.1 K and 303.0 K differ by 4.9 K, which must raise the temperature warning.
        var context = new ScientificHelpContext { Acquisitions = [new() { Number = 1, TemperatureK = 298.1 }, new() { Number = 2, TemperatureK = 303.0 }] };
        var finding = Assert.Single(ScientificHelpEngine.Evaluate(context, "en"), f => f.Id == "acquisition-temperature");
        Assert.Equal(HelpSeverity.Warning, finding.Severity);
        Assert.Contains(ProactiveAdvice.Findings(context, "en"), f => f.Id == "acquisition-temperature");
        // TE wandering by tenths of a kelvin is not a disagreement; busy gives one guidance only.
        Assert.DoesNotContain(ScientificHelpEngine.Evaluate(new() { Acquisitions = [new() { TemperatureK = 298.1 }, new() { TemperatureK = 298.3 }] }, "en"), f => f.Id == "acquisition-temperature");
        // Busy replaces all findings with a single guidance entry, even though the temperatures
        // still disagree.
        Assert.Equal(HelpSeverity.Guidance, Assert.Single(ScientificHelpEngine.Evaluate(context with { Busy = true }, "en")).Severity);
    }

    /// <summary>A ¹H CDCl3 spectrum: a strong residual CHCl3 line, a weak line at the water shift, seeded noise of σ = 1.</summary>
    private static SpectrumData CdCl3Spectrum(double waterHeight)
    {
        var random = new Random(3);
        double[] ppm = Enumerable.Range(0, 4000).Select(i => 10 - i * 0.0025).ToArray();
        double Line(double p, double at, double h) => h * Math.Exp(-Math.Pow((p - at) / 0.003, 2));
        // A Box-Muller normal draw. 1 − NextDouble lies in (0, 1], which keeps Log away from zero.
        double Noise() => Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
        // The lines are Gaussians of width 0.003 ppm on a 4000-point axis from 10 ppm down in
        // 0.0025 ppm steps. The CHCl3 line has height 2000 and the water line has the height
        // passed in.
        return new() { ExperimentNumber = 1, SourcePath = "made", Ppm = ppm, Intensity = ppm.Select(p => Line(p, 7.26, 2000) + Line(p, 1.56, waterHeight) + Noise()).ToArray() };
    }

    [Fact]
    public void ScanFindsResidualSolventAsCandidateAndWeakWaterAsWeak()
    {
        var spectrum = CdCl3Spectrum(4.5);
        var scan = StructuralRegions.Scan(spectrum, Proton, "made ramp", false);
        Assert.Null(scan.Error);
        var chloroform = scan.Matches.Single(m => m.Region.Group == StructuralRegions.ChloroformGroup);
        Assert.Equal("candidate", chloroform.State);
        // The reported peak position must be an exact value of the ppm axis, not an interpolated
        // one.
        Assert.True(Array.IndexOf(spectrum.Ppm, chloroform.Peaks[0].ObservedPpm) >= 0);
        var water = scan.Matches.Single(m => m.Region.Group == StructuralRegions.WaterGroup);
        Assert.Equal("weak_feature", water.State);
        Assert.Contains("exchangeable_shift_conditions", water.Warnings);
        // No line was placed at the dichloromethane window, so its state is "not_detected".
        Assert.Equal("not_detected", scan.Matches.Single(m => m.Region.Group == "dichloromethane").State);
        // Same window in another solvent is not compared; the same maxima through the review path.
        Assert.All(StructuralRegions.Scan(spectrum, new() { ObservedNucleus = "1H", Solvent = "DMSO" }, "x", false).Matches, m => Assert.Equal("different_solvent", m.State));
        var raw = RegionExtractionScientificReview.ToSpectrum(spectrum);
        var reviewed = RegionScan.BuildChecked(Proton, raw.Points, raw.DataPoints, RegionScanFragment.Identify(raw), "review", "here");
        Assert.Equal(scan.ObservedPeaks, reviewed.ObservedPeaks);
        // A fragment of (0, 1, DataPoints) in place of the identified one must be refused with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => RegionScan.BuildChecked(Proton, raw.Points, raw.DataPoints, new(0, 1, raw.DataPoints), "review", "here"));
        // Without a catalogue: an error in the scan, not an exception.
        var missing = StructuralRegions.Match(null, Proton, raw, "made ramp", false, 0, "s", "l");
        Assert.NotNull(missing.Error);
        Assert.Empty(missing.Matches);
    }

    [Fact]
    public void SuggestGivesOneHypothesisPerMatchedGroup()
    {
        var map = new DosyMapResult
        {
            Project = new(), Options = new(),
            Calibration = new(StringComparer.Ordinal) { ["ObservedNucleus"] = "1H", ["Solvent"] = "CDCl3" },
        };
        // Four cross peaks at 3.48, 2.17, 1.21 and 6.50 ppm, all with unit values.
        DosyCrossPeak[] peaks = [new(0, 3.48, 1, 1, 1), new(1, 2.17, 1, 1, 1), new(2, 1.21, 1, 1, 1), new(3, 6.50, 1, 1, 1)];
        var band = new DosyProjectionBand("B1", "gaussian", 1, 0, 0.1, 1, peaks, false, false, false, false);
        var hypotheses = DosyBandAdvice.Suggest(map, band, null, "en");
        Assert.Equal(["BAND_acetone", "BAND_diethyl_ether"], hypotheses.Select(h => h.Id));
        // The diethyl ether hypothesis matches both of its two documented windows.
        Assert.Equal((2, 2), (hypotheses[1].MatchedWindows, hypotheses[1].DocumentedWindows));
        // Passing the 2.17 ppm peak as focus narrows the result to the acetone hypothesis alone.
        Assert.Equal("BAND_acetone", Assert.Single(DosyBandAdvice.Suggest(map, band, peaks[1], "en")).Id);
        // The calibration dictionary is changed in place. With D2O as solvent, no CDCl3 band
        // windows apply.
        map.Calibration["Solvent"] = "D2O";
        Assert.Empty(DosyBandAdvice.Suggest(map, band, null, "en"));
    }

    [Fact]
    public void MapSupplementsAreActiveAcceptedLocalAndInTheColumn()
    {
        // Any 64-character string serves as content hash here. The same value must be passed to
        // the filter for a match.
        string hash = new('A', 64);
        var map = new DosyMapResult { Project = new(), Options = new(), Ppm = [3.0, 2.0], WidthPpm = [0.5, 0.5] };
        var review = new ScientificReviewRecord { AcquisitionFingerprint = "ctx", IsAccepted = true, SubjectJson = "{\"ppm\": 2.1}" };
        var applied = ScientificReviewApplication.Create(review, "map-local:2", "") with { OriginalContentHash = hash };
        var global = ScientificReviewApplication.Create(review, "map-global", "") with { OriginalContentHash = hash };
        // Of a local and a global application of the same accepted review, only the "map-local"
        // one is returned.
        Assert.Equal([applied], ScientificWorkflowAdvice.ExactMapSupplements([review], [applied, global], "ctx", hash, map));
        // With 1 the review's 2.1 ppm falls near the 2.0 ppm entry and the supplement survives;
        // with 0, at 3.0 ppm, it is dropped.
        Assert.Single(ScientificWorkflowAdvice.ExactMapSupplements([review], [applied], "ctx", hash, map, 1));
        Assert.Empty(ScientificWorkflowAdvice.ExactMapSupplements([review], [applied], "ctx", hash, map, 0));
        // An empty content hash matches nothing.
        Assert.Empty(ScientificWorkflowAdvice.ExactMapSupplements([review], [applied], "ctx", "", map));
        var withdrawal = ScientificReviewApplications.Withdraw([applied], [review], applied.Id, "");
        // A withdrawal appended after the application cancels it.
        Assert.Empty(ScientificWorkflowAdvice.ExactMapSupplements([review], [applied, withdrawal], "ctx", hash, map));
        // A review that is not accepted contributes no supplement.
        Assert.Empty(ScientificWorkflowAdvice.ExactMapSupplements([review with { IsAccepted = false }], [applied], "ctx", hash, map));
    }

    [Fact]
    public async Task StationRefusesAnInvalidProjectAndExecutesWritingItsReceipt()
    {
        var station = new BeatrixStationOrchestrator();
        var output = BrukerFixture.TempDir();
        var invalid = new AnalysisProject { Name = "p", SampleName = "s" };
        // A project with no data root must produce a plan that cannot execute and lists its
        // issues. Executing that plan throws.
        var refused = await station.PrepareAsync(invalid, output, CancellationToken.None);
        Assert.False(refused.CanExecute);
        Assert.NotEmpty(refused.ValidationIssues);
        await Assert.ThrowsAsync<InvalidOperationException>(() => station.ExecuteAsync(refused, invalid, new Progress<string>(), CancellationToken.None));

        var root = BrukerFixture.DiffusionRamp([(7.0, 0.8, 1.0), (3.5, 0.2, 0.6)], noise: 0.001);
        var project = new AnalysisProject { Name = "p", SampleName = "s" };
        project.Sample.DataRoot = root;
        project.Sample.ExperimentExpression = "1-12";
        var axis = new BrukerSpectrumService().Load(root, 1, 1).Ppm;
        // SpectrumIndex is 1-based and points at the axis sample nearest 7.0 ppm.
        project.Sample.Peaks.Add(new PeakSelection { Label = "A", Ppm = 7.0, SpectrumIndex = Enumerable.Range(0, axis.Length).MinBy(i => Math.Abs(axis[i] - 7.0)) + 1, Enabled = true });
        project.Settings.CustomCalibration = new() { Name = "test", Source = "fixture", ProbeName = "test", PulseProgram = "stebpgp1s1d", GradientShape = "SMSQ10.100", Method = "reference", Coefficient = 0.3 };
        var plan = await station.PrepareAsync(project, output, CancellationToken.None);
        Assert.True(plan.CanExecute, string.Join("\n", plan.ValidationIssues));
        // The plan records the project's context hash at prepare time.
        Assert.Equal(BeatrixStationOrchestrator.ContextHash(project), plan.SourceContextSha256);
        project.Name = "changed";
        // Renaming the project after PrepareAsync changes that hash, so ExecuteAsync refuses the
        // plan. The name is restored before the real run.
        await Assert.ThrowsAsync<InvalidOperationException>(() => station.ExecuteAsync(plan, project, new Progress<string>(), CancellationToken.None));
        project.Name = "p";
        var execution = await station.ExecuteAsync(plan, project, new Progress<string>(), CancellationToken.None);
        Assert.Equal("Completado", execution.Status);
        // The receipt's reported SHA-256 must equal a fresh hash of the file on disk.
        Assert.Equal(TraceabilityService.ComputeFileSha256(execution.AuditReceiptPath), execution.AuditReceiptSha256);
        Assert.True(File.Exists(Path.Combine(plan.OutputDirectory, "run.json")));
        // Running the same plan a second time into the same output directory fails with
        // IOException.
        await Assert.ThrowsAsync<IOException>(() => station.ExecuteAsync(plan, project, new Progress<string>(), CancellationToken.None));
    }

    [Fact]
    public async Task ClientsTalkToTheLocalStandIn()
    {
        using var server = StandIn.Start("beatrix-text,beatrix-vision");
        var settings = new BeatrixStationSettings { LocalEndpoint = server.Endpoint, TextModel = "beatrix-text", VisionModel = "beatrix-vision", JevEnabled = true };
        // Hits carry an all-zero hash and no extra fields. Only id, title and text take part in
        // these checks.
        BeatrixRagHit Hit(string id, string text) => new(id, id + " title", text, "test", new string('0', 64), []);
        var context = BeatrixRag.BuildContext([Hit("A", "gradient calibration only"), Hit("B", "convection raises apparent diffusion with longer delta"), Hit("C", "unrelated words here")], "en");

        using (var vision = new BeatrixVisionClient(settings))
        {
            var reply = await vision.AskAsync("Does convection raise apparent diffusion at longer delta or the gradient?", context, CancellationToken.None);
            Assert.Equal(("rag", "beatrix-text"), (reply.Mode, reply.Model));
            // The reply must list B before A, each as "[id] title" followed by its text, and must
            // leave C out.
            Assert.Equal("[B] B title\nconvection raises apparent diffusion with longer delta\n\n[A] A title\ngradient calibration only", reply.Text);
            Assert.Matches("^[0-9A-F]{64}$", reply.InputSha256);
            // A runtime_probe context gives a plain "text" reply that names the configured text
            // model.
            var probe = await vision.AskAsync("Confirm", "runtime_probe=true", CancellationToken.None);
            Assert.Equal("text", probe.Mode);
            Assert.Contains("beatrix-text", probe.Text);

            var image = Path.Combine(BrukerFixture.TempDir(), "figure.png");
            // Only a PNG header is written, and the description must report the 37 x 21 size it
            // holds.
            File.WriteAllBytes(image, [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 37, 0, 0, 0, 21, 8, 2, 0, 0, 0]);
            var described = await vision.DescribeAsync(image, "Describe", CancellationToken.None);
            Assert.Equal("vision", described.Mode);
            Assert.Contains("37 x 21", described.Text);
        }
        using (var jev = new BeatrixJevClient(settings))
        {
            var suggestion = await jev.SuggestAsync("Does convection raise apparent diffusion?", context, CancellationToken.None);
            Assert.StartsWith("Review B", suggestion.Action);
            // The Jev suggestion must point at fragment B with a probability in [0.01, 1].
            Assert.InRange(suggestion.Probability, 0.01, 1);
        }
        using var absent = new BeatrixVisionClient(new BeatrixStationSettings { LocalEndpoint = server.Endpoint, TextModel = "absent" });
        // A model name the server does not serve surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => absent.AskAsync("q", "runtime_probe=true", CancellationToken.None));
    }

    [Fact]
    public async Task EachEvidenceIdIsShownWithItsOwnPassage()
    {
        // The guidance documents and the help articles both hold a passage about convection.
        using var server = StandIn.Start("beatrix-text");
        var hits = BeatrixRag.Search("convection apparent", "en", 6);
        using var vision = new BeatrixVisionClient(new BeatrixStationSettings { LocalEndpoint = server.Endpoint, TextModel = "beatrix-text" });

        var reply = await vision.AskAsync("convection apparent", BeatrixRag.BuildContext(hits, "en"), CancellationToken.None);

        var shown = hits.Where(h => reply.Text.Contains("[" + h.FragmentId + "]")).ToArray();
        Assert.NotEmpty(shown);
        // Each id shown in the reply must be followed by its own title and passage. This checks
        // that no id is paired with another source's text.
        Assert.All(shown, h => Assert.Contains($"[{h.FragmentId}] {h.Title}\n{h.Text}", reply.Text));
    }

    /// <summary>stubs/ollama/beatrix_server.py on a port the system picks (argument 0), read back from its "ready" line.</summary>
    private sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        public string Endpoint { get; }
        private StandIn(Process process, string endpoint) { _process = process; Endpoint = endpoint; }

        public static StandIn Start(string models)
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (root is not null && !File.Exists(Path.Combine(root.FullName, "PelbeTor.sln"))) root = root.Parent;
            string script = Path.Combine(root!.FullName, "stubs", "ollama", "beatrix_server.py");
            // Port argument 0 lets the system choose the port, which the server reports on its
            // first output line.
            var process = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { script, "0", "--models", models }, RedirectStandardOutput = true, UseShellExecute = false })!;
            var ready = process.StandardOutput.ReadLineAsync();
            // If no "ready " line arrives within 10 s, the process is killed before throwing, so
            // it does not outlive the test.
            if (!ready.Wait(TimeSpan.FromSeconds(10)) || ready.Result?.StartsWith("ready ") != true) { process.Kill(); throw new InvalidOperationException("The stand-in did not start."); }
            // The text after "ready " is taken as the port of a loopback endpoint.
            return new(process, "http://127.0.0.1:" + ready.Result["ready ".Length..]);
        }

        /// <summary>
        /// Waits for exit after Kill so the process is gone before its handle is released.
        /// </summary>
        public void Dispose() { _process.Kill(); _process.WaitForExit(); _process.Dispose(); }
    }
}
