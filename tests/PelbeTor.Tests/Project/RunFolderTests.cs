/*
 * Writes a ramp's run folder step by step and reads it back with RunTraceService. The steps are
 * the job and input manifest with their hashes, the native computation, the input check, a project
 * snapshot and run.json. The test then checks that the stored hashes equal Convert.ToHexString of
 * the written files, and that a later change to a raw file makes the input check fail. RampProject
 * puts one peak and a custom calibration on a synthetic Bruker ramp.
 */
using System.IO;
using System.Security.Cryptography;
using PelbeTor.Core;
using PelbeTor.Tests.Spectra;

namespace PelbeTor.Tests.Project;

/// <summary>A ramp's run folder as the main window's run job writes it (MainViewModel.ExecuteAnalysesAsync).</summary>
public class RunFolderTests
{
    static AnalysisProject RampProject(string root)
    {
        var project = new AnalysisProject { Name = "p", SampleName = "s" };
        project.Sample.DataRoot = root; project.Sample.ExperimentExpression = "1-12"; project.Sample.ProcessNumber = 1;
        var axis = new BrukerSpectrumService().Load(root, 1, 1).Ppm;
        // SpectrumIndex is 1-based: the index of the axis point nearest 5.0 ppm, plus one.
        project.Sample.Peaks.Add(new PeakSelection { Label = "A", Ppm = 5.0, SpectrumIndex = Enumerable.Range(0, axis.Length).MinBy(i => Math.Abs(axis[i] - 5.0)) + 1 });
        project.Settings.CustomCalibration = new CalibrationProfile
        {
            Name = "test", Source = "fixture", ProbeName = "test", PulseProgram = "stebpgp1s1d", GradientShape = "SMSQ10.100", Method = "reference", Coefficient = 0.3,
        };
        return project;
    }

    [Fact]
    public async Task ARunFolderReadsBackAndItsHashesMatchTheArchiveCheck()
    {
        var root = BrukerFixture.DiffusionRamp([(5.0, 0.8, 1)], 0.3, noise: 1e-3);
        var project = RampProject(root);
        AnalysisRunner.Validate(project, true);
        var run = new RunRecord { RunId = Guid.NewGuid(), ProjectName = project.Name, SampleName = project.SampleName, OutputDirectory = Path.Combine(root, "out") };
        var directory = run.OutputDirectory;
        var job = AnalysisRunner.CreateJob(project, run);
        var manifest = await new TraceabilityService().CreateInputManifestAsync(job.RawDataRoot, job.ExperimentNumbers, job.ProcessNumber);
        // The hashes are stored upper-case so they can be compared ordinally with
        // Convert.ToHexString, as below.
        run.InputManifestSha256 = (await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(directory, ResultFiles.InputManifest), manifest)).ToUpperInvariant();
        run.ConfigurationSha256 = (await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(directory, ResultFiles.Job), job)).ToUpperInvariant();
        new NativeAnalysisService().Compute(project, job);
        await AnalysisRunner.VerifyInputUnchangedAsync(job, manifest);
        var snapshot = AnalysisRunner.Clone(project);
        // The snapshot saved in the run folder has its Samples and Runs lists emptied.
        snapshot.Samples = []; snapshot.Runs = [];
        await new ProjectStore().SaveAsync(snapshot, Path.Combine(directory, ResultFiles.ProjectSnapshot));
        run.Status = "Completado"; run.CompletedUtc = DateTimeOffset.UtcNow;
        // run.json is written only after the status is set to Completado and the completion time
        // is stamped.
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(directory, ResultFiles.Run), run);

        var loaded = await new RunTraceService().LoadResultAsync(run);

        Assert.Equal(run.RunId, loaded.Run.RunId);
        Assert.Equal(project.ProjectId, loaded.Project.ProjectId);
        Assert.Single(loaded.Results.Summary.Rows);
        // The archived-source check (MainViewModel.LoadTransferSource) compares the stored hashes
        // ordinally with Convert.ToHexString of the files, so they must be stored in that form.
        string FileSha(string name) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(directory, name))));
        Assert.Equal(FileSha(ResultFiles.Job), loaded.Run.ConfigurationSha256);
        Assert.Equal(FileSha(ResultFiles.InputManifest), loaded.Run.InputManifestSha256);

        // A changed original file after the calculation is caught by the verification the run performs.
        File.AppendAllText(Path.Combine(root, "1", "acqus"), "##$CHANGED= 1\n");
        await Assert.ThrowsAsync<InvalidDataException>(() => AnalysisRunner.VerifyInputUnchangedAsync(job, manifest));
    }
}
