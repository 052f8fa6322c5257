/*
 * Tests the native diffusion calculation on synthetic Bruker ramps made by BrukerFixture. Ramp
 * builds a project over experiments 1–12, places each peak at the nearest ppm index, attaches the
 * fixture-matched calibration profile and creates a job. NativeAnalysisService.Compute then
 * produces an in-memory state and, when an output folder is given, files that ResultLoader reads
 * back. The tests check recovered D, radius and mass, an external engine stub, internal-reference
 * correction, b-values from probe tables, and refusal cases. Further classes test the mass law
 * read from a models file and the splitting of a distribution into basins.
 */
using System.Globalization;
using System.IO;
using PelbeTor.Core;
using PelbeTor.Tests.Spectra;

namespace PelbeTor.Tests.Dosy;

public class NativeCalculationTests
{
    /// <summary>
    /// Passed both to the fixture and to the profile, so the b-values used to fit match those the
    /// fixture used to make the decays; at g = 50 this gives b = 0.25·1e9/0.3 ≈ 8.33e8.
    /// </summary>
    const double Coefficient = 0.3;

    // A reference-standard profile with the fixture's own coefficient: b = (g/100)²·1e9/0.3.
    static CalibrationProfile Standard() => new()
    {
        Name = "test", Source = "fixture", ProbeName = "test", PulseProgram = "stebpgp1s1d", GradientShape = "SMSQ10.100", Method = "reference", Coefficient = Coefficient,
    };

    /// <summary>
    /// Loads the ppm axis of experiment 1, processing 1, and returns the 1-based position of the
    /// point closest to ppm; on a tie MinBy keeps the lower index.
    /// </summary>
    static int Index(string root, double ppm)
    {
        var axis = new BrukerSpectrumService().Load(root, 1, 1).Ppm;
        return Enumerable.Range(0, axis.Length).MinBy(i => Math.Abs(axis[i] - ppm)) + 1;
    }

    /// <summary>
    /// Peaks may be empty, as the no-peak refusal test uses. A null output becomes an empty
    /// OutputDirectory, and those tests then inspect only the returned state.
    /// </summary>
    static (AnalysisProject Project, AnalysisJob Job) Ramp(string root, string? output, params (string Label, double Ppm)[] peaks)
    {
        var project = new AnalysisProject { Name = "p", SampleName = "s" };
        project.Sample.DataRoot = root; project.Sample.ExperimentExpression = "1-12"; project.Sample.ProcessNumber = 1;
        foreach (var (label, ppm) in peaks)
            project.Sample.Peaks.Add(new PeakSelection { Label = label, Ppm = ppm, SpectrumIndex = Index(root, ppm), Enabled = true });
        project.Settings.CustomCalibration = Standard();
        return (project, AnalysisRunner.CreateJob(project, new RunRecord { RunId = Guid.NewGuid(), OutputDirectory = output ?? "" }));
    }

    /// <summary>
    /// Uses the invariant culture so decimal points parse the same on any machine; a non-numeric or
    /// empty cell throws FormatException.
    /// </summary>
    static double Cell(CsvTable table, int row, string column) => double.Parse(table.Rows[row][column], CultureInfo.InvariantCulture);

    [Fact]
    public void ComputeRecoversEachDAndWritesAFolderTheLoaderReads()
    {
        // Two populations, at 7.0 ppm with D = 0.5 and at 3.0 ppm with D = 2.0, which peaks A and
        // B select below.
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1), (3.0, 2.0, 1)], Coefficient, noise: 1e-3);
        var output = Path.Combine(root, "out");
        var (project, job) = Ramp(root, output, ("A", 7.0), ("B", 3.0));
        // A law written by the test (none is shipped): D = 2e-8·M^(−0.5) m²/s, so M = (20/D)² Da.
        var law = Path.Combine(root, "models.json");
        File.WriteAllText(law, """{"note":"test","models":[{"id":"ps","k":2e-8,"alpha":0.5,"minMassDa":10,"maxMassDa":1e6,"referenceTemperatureK":298,"source":"test law"}]}""");
        // Points MolecularCalibration at the file just written, so the "ps" id below resolves to
        // this law.
        MolecularCalibration.ModelsPathOverride.Value = law;
        job.Settings.MolecularCalibration = "ps";

        var state = new NativeAnalysisService().Compute(project, job);

        var saved = ResultLoader.LoadExact(output);
        Assert.Equal(2, saved.Summary.Rows.Count);
        double[] expected = [0.5, 2.0];
        for (int i = 0; i < 2; i++)
        {
            double d = Cell(saved.Summary, i, "AverageObservedDiffusion_1e9m2s");
            // Relative tolerance of 5%: for peak A the saved D must fall within 0.5 ± 0.025.
            Assert.Equal(expected[i], d, expected[i] * 0.05);
            // The saved summary must equal the in-memory state to 1e-12, so writing and reloading
            // lose no precision.
            Assert.Equal(NativeAnalysisService.Read(state.Peaks[i], "MeanD"), d, 1e-12);
            // Rh by Stokes-Einstein at the acquisition temperature (TE 298 K, no temperature correction).
            Assert.Equal(NativeScience.DRadius(1, 298) / d, Cell(saved.Summary, i, "AverageHydrodynamicRadiusAngstrom"), 1e-9);
            Assert.Equal((i + 1).ToString(CultureInfo.InvariantCulture), saved.Summary.Rows[i]["PeakNumber"]);
            // For D = 0.5 the law gives M = (20/0.5)² = 1600 Da, and for D = 2.0 it gives 100 Da,
            // both inside the 10–1e6 Da domain; the tolerance is 15%.
            Assert.Equal(Math.Pow(20 / expected[i], 2), Cell(saved.Summary, i, "WeightAverageMolecularWeightDa"), Math.Pow(20 / expected[i], 2) * 0.15);
        }
        // With no reference on the job the correction factor stays 1 and its source is "none".
        Assert.Equal(1, Cell(saved.Calibration, 0, "TotalCorrectionFactor"));
        Assert.Equal("none", saved.Calibration.Rows[0]["ReferenceFactorSource"]);
        Assert.False(InternalReferenceStatus.Applied(saved.Calibration.Rows[0], project.Sample));
        // A plain native run writes no convection column; the convection export in ConvectionTests
        // does.
        Assert.False(saved.Calibration.Columns.Contains("ConvectionState"));
        // One attenuation row per experiment of the 1–12 ramp.
        Assert.Equal(12, saved.Attenuations.Rows.Count);
        Assert.Equal(state.Axis.Length, saved.Distributions.Rows.Count);
        Assert.Contains("Fit_Pico2", saved.Attenuations.Columns);
        Assert.Contains(saved.Components.Rows, r => r["SourcePeakNumber"] == "1" && r["IsBoundaryComponent"] == "0");
        Assert.True(File.Exists(Path.Combine(output, "native_results.json")));
        Assert.Equal(1, saved.DistributionContracts!.TotalFactor);
    }

    [Fact]
    public void TheMatlabEngineAnswersThroughItsExecutable()
    {
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1)], Coefficient, noise: 1e-3);
        var (project, job) = Ramp(root, null, ("A", 7.0));
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repository.FullName, "stubs", "matlab", "matlab"))) repository = repository.Parent!;
        job.Settings.InversionEngine = "matlab";
        job.Settings.MatlabExecutable = Path.Combine(repository.FullName, "stubs", "matlab", "matlab");

        var state = new NativeAnalysisService().Compute(project, job);

        // One grid bin holds the whole decay, so D is that bin's centre: within half a log step of 0.5.
        double step = Math.Log(job.Settings.MaximumDiffusion / job.Settings.MinimumDiffusion) / (job.Settings.GridSize - 1);
        Assert.InRange(Math.Log(NativeAnalysisService.Read(state.Peaks[0], "MeanD") / 0.5), -step, step);
    }

    [Fact]
    public void AnInternalReferenceOfKnownRadiusGivesItsFactorAndCorrectsD()
    {
        // The reference is made to decay 1.2 times slower than a 4 Å sphere predicts, so expected
        // D / measured D = 1.2 is the factor the run must find.
        double radius = 4, expectedFactor = 1.2, measuredReference = NativeScience.DRadius(radius, 298) / expectedFactor;
        var root = BrukerFixture.DiffusionRamp([(5.0, 0.6, 1), (0.2, measuredReference, 0.5)], Coefficient, noise: 1e-4);
        var (project, job) = Ramp(root, null, ("A", 5.0));
        // The reference at 0.2 ppm is not among the sample's peaks; its index is found the same
        // way as a peak's.
        job.References = [new AnalysisJobReference { Label = "TTMS", Ppm = 0.2, Index = Index(root, 0.2), RadiusAngstrom = radius, IsPrimary = true }];

        var state = new NativeAnalysisService().Compute(project, job);

        Assert.Equal(expectedFactor, state.ReferenceFactor, 0.01);
        Assert.Equal("local", state.Calibration["ReferenceFactorSource"]);
        Assert.Equal(NativeScience.ReferenceViscosityPaS, NativeAnalysisService.Read(state.Calibration, "ViscosityPaS"));
        // The corrected sample D is the made D times the factor: 0.6 · 1.2 = 0.72, within 5%.
        Assert.Equal(0.6 * expectedFactor, NativeAnalysisService.Read(state.Peaks[0], "MeanD"), 0.6 * expectedFactor * 0.05);
        Assert.Single(state.ReferenceExtractions!);
        // The saved keys show an applied local factor only while the sample still enables a reference.
        project.Sample.References.Add(new ReferenceSelection { Label = "TTMS", Enabled = true });
        Assert.True(InternalReferenceStatus.Applied(state.Calibration, project.Sample));
        project.Sample.References[0].Enabled = false;
        Assert.False(InternalReferenceStatus.Applied(state.Calibration, project.Sample));
    }

    [Fact]
    public void AbsoluteModeGivesTheBValuesComputedByHand()
    {
        // No coefficient is passed here, so the b-values must come from the acquisition
        // parameters; the third discovered acquisition is the one read.
        var root = BrukerFixture.DiffusionRamp([(5.0, 1, 1)], gradients: [10, 30, 50, 70]);
        var acquisition = new BrukerSpectrumService().Discover(root, 1)[2];
        Assert.Equal("test", acquisition.Title);
        // A tabulated probe type makes Resolve derive the coefficient from the acquisition instead
        // of from a custom profile.
        var settings = new AnalysisSettings { ProbeType = "bruker-5mm-z535-stebpgp1s1d" };

        double c = NativeCalibration.Resolve(settings, acquisition).Coefficient;

        // Bipolar SMSQ10 (λ = 0.81, κ as 002 tabulates it), δ = 2·P30 = 2 ms, Δ = D20 = 0.1 s, τ = D16 = 0.
        double kappa = 0.34732510288065843 + 23 / (1080 * Math.PI * Math.PI), delta = 0.002, bigDelta = 0.1;
        // With these numbers κ ≈ 0.3495, so h = δ²·λ·(Δ − (1−κ)δ/2) ≈ 4e-6 · 0.81 · 0.09935 ≈
        // 3.22e-7 s³.
        double h = delta * delta * 0.81 * (bigDelta - (1 - kappa) * delta / 2);
        double gamma = 2.6752218708e8, g = 0.535 * 0.5;
        // The hand value γ²g²h must equal b at 50% gradient under the fixture's convention b =
        // (g/100)²·1e9/c, which ties c to the formula to 1e-3.
        Assert.Equal(gamma * gamma * g * g * h, 0.5 * 0.5 * 1e9 / c, 1e-3);
    }

    [Fact]
    public void ComputeRefusesARunWithoutPeaksUnlessReferenceOnly()
    {
        var root = BrukerFixture.DiffusionRamp([(5.0, 1, 1)], Coefficient, noise: 1e-3);
        var (project, job) = Ramp(root, null);
        // Without peaks Compute throws, unless allowMissingReference is set; then it returns no
        // peaks and the neutral factor 1.
        Assert.Throws<InvalidDataException>(() => new NativeAnalysisService().Compute(project, job));
        var state = new NativeAnalysisService().Compute(project, job, allowMissingReference: true);
        Assert.Empty(state.Peaks);
        Assert.Equal(1, state.ReferenceFactor);
    }

    [Fact]
    public void ComputeRefusesUnequalCoefficientsAcrossARamp()
    {
        var root = BrukerFixture.DiffusionRamp([(5.0, 1, 1)], Coefficient, noise: 1e-3);
        var acqus = Path.Combine(root, "7", "acqus");
        // Raises a 0.1 value to 0.12 in experiment 7 only, so that experiment's timing no longer
        // matches the rest of the ramp.
        File.WriteAllText(acqus, File.ReadAllText(acqus).Replace("@20*(0) 0.1", "@20*(0) 0.12"));
        var (project, job) = Ramp(root, null, ("A", 5.0));
        // Without the custom profile the coefficient is derived from each experiment's own
        // parameters, so the mismatch becomes visible.
        job.Settings.CustomCalibration = null;
        job.Settings.ProbeType = "bruker-5mm-z535-stebpgp1s1d";
        var error = Assert.Throws<InvalidDataException>(() => new NativeAnalysisService().Compute(project, job));
        Assert.Contains("δ, Δ", error.Message);
    }
}

public class MolecularLawTests
{
    // A law written by the test (not shipped): D = 2e-8·M^(−0.5) m²/s on 10³–10⁶ Da, so D = 0.2e-9 ⇔ M = 10⁴.
    static AnalysisSettings Law(string model = "ps")
    {
        // A fresh temporary folder per call; the lower mass bound here is 1e3 Da, not the 10 Da of
        // the law in the calculation test.
        var path = Path.Combine(BrukerFixture.TempDir(), "models.json");
        File.WriteAllText(path, """{"note":"test","models":[{"id":"ps","k":2e-8,"alpha":0.5,"minMassDa":1e3,"maxMassDa":1e6,"referenceTemperatureK":298.15,"source":"test law"}]}""");
        MolecularCalibration.ModelsPathOverride.Value = path;
        return new AnalysisSettings { MolecularCalibration = model };
    }

    [Fact]
    public void MapGivesTheFileLawsMassAndNaNOutsideItsDomain()
    {
        // Traced through the law: 0.2 gives 1e4 Da; 20 gives 1 Da, below 1e3; 0.001 gives 4e8 Da,
        // above 1e6; the negative D has no mass, so all three yield NaN.
        var (values, equation) = NativeScience.Map([0.2, 20, 0.001, -1], Law(), double.NaN);
        Assert.Equal(1e4, values[0], 1e-6);
        Assert.All(values.Skip(1), v => Assert.True(double.IsNaN(v)));
        Assert.Contains("M^(−0.5)", equation);
        // The concentration law takes D to infinite dilution first: D∞ = Dc·exp(k·C^ν).
        var corrected = Law();
        corrected.ApplyConcentrationCorrection = true; corrected.ConcentrationLaw = "constant"; corrected.ConcentrationNu = 1;
        corrected.ConcentrationK = Math.Log(2) / 0.1; corrected.ConcentrationParameterSource = "test";
        // With ν = 1, k = ln2/0.1 and C = 0.1, D∞ = 0.1·exp(ln2) = 0.2, which maps to 1e4 Da as
        // above.
        Assert.Equal(1e4, NativeScience.Map([0.1], corrected, 0.1).Values[0], 1e-6);
    }

    [Fact]
    public void AModelWithoutSourcedConstantsIsUnavailable()
    {
        var settings = Law("ppg");
        // "ppg" is not in the written file, so mapping throws; the text check accepts Spanish or
        // English wording.
        Assert.Throws<InvalidDataException>(() => NativeScience.Map([1], settings, double.NaN));
        Assert.Matches("no disponible|unavailable", MolecularCalibration.Equation(settings) + MolecularCalibration.Description(settings));
    }

    [Fact]
    public void ProtocolKeyIsTheSameFrozenOrNotAndConcentrationNeedsExactNu()
    {
        var project = new AnalysisProject();
        project.Settings.MolecularCalibration = "ps"; project.Settings.ConcentrationNu = 0.5; project.Settings.ConcentrationK = 3;
        // The key holds only the model and "dilute", so ν and K do not change it before or after
        // Freeze, which resets them to 0 and null.
        Assert.Equal("ps|dilute", MolecularCalibration.ProtocolKey(project));
        MolecularCalibration.Freeze(project.Settings);
        Assert.Equal((0d, (double?)null), (project.Settings.ConcentrationNu, project.Settings.ConcentrationK));
        Assert.Equal("ps|dilute", MolecularCalibration.ProtocolKey(project));
        // With the family law ν = 0 is refused and ν = 1 accepted; switching to the constant law
        // with this model is refused again.
        var settings = new AnalysisSettings { MolecularCalibration = "empirical", ConcentrationLaw = "family", ConcentrationNu = 0 };
        Assert.Throws<InvalidDataException>(() => MolecularCalibration.ValidateConcentration(settings));
        settings.ConcentrationNu = 1;
        MolecularCalibration.ValidateConcentration(settings);
        settings.ConcentrationLaw = "constant";
        Assert.Throws<InvalidDataException>(() => MolecularCalibration.ValidateConcentration(settings));
    }
}

public class ComponentSeparationTests
{
    [Fact]
    public void EachMaximumOwnsItsBasinAndATailAtAGridEndIsOpen()
    {
        // Twelve log-spaced D values from 0.1 to 10^1.2 ≈ 15.8, with weight maxima at bins 2, 6
        // and 11.
        double[] d = Enumerable.Range(0, 12).Select(i => Math.Pow(10, -1 + i * 0.2)).ToArray();
        double[] w = [0, 1, 3, 1, 0.2, 2, 4, 2, 0, 0, 0.5, 1];
        var mass = d.Select(v => Math.Pow(20 / v, 2)).ToArray();

        var s = ComponentSeparation.Separate(d, mass, w, 298, NativeScience.ReferenceViscosityPaS, 0.01, "log10");

        Assert.Equal("resolved", s.Status);
        // Basins end at the minima: bins 0–4 (weight 5.2), 5–8 (weight 8) and 9–11 (weight 1.5);
        // the last reaches the grid end, so it is a boundary component.
        Assert.Equal([(0, 4), (5, 8), (9, 11)], s.Components.Select(c => (c.FirstBin, c.LastBin)));
        Assert.Equal([false, false, true], s.Components.Select(c => c.IsBoundary));
        // The middle basin holds the largest weight, 8 of 14.7, so it is principal.
        Assert.True(s.Components[1].IsPrincipal);
        Assert.Equal(1, s.Components.Sum(c => c.SignalFraction), 12);
        // The open tail is censored: no Gaussian, no moments, not offered for the summary.
        Assert.Null(s.Components[2].Gaussian);
        Assert.True(double.IsNaN(s.Components[2].Moments.WeightAverageMassDa) && !s.Components[2].Eligible);
        var first = s.Components[0];
        // The first basin's mean D is its weight-averaged D over its total weight of 5.2.
        Assert.Equal((0.1 * 0 + 1 * d[1] + 3 * d[2] + 1 * d[3] + 0.2 * d[4]) / 5.2, first.Moments.AverageD, 12);
        Assert.Equal(first.Moments.WeightAverageMassDa / first.Moments.NumberAverageMassDa, first.Moments.Pdi, 12);
    }
}
