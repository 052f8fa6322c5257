using PelbeTor.Core;

namespace PelbeTor.Tests.Project;

public sealed class ResultsTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "pelbetor-results-" + Guid.NewGuid().ToString("N"));
    public ResultsTests() => Directory.CreateDirectory(_dir);
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A result folder with the peak-summary columns of result-tables.md, one row per signal.</summary>
    static string MakeResult(string folder, params Dictionary<string, string>[] rows)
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

    static Dictionary<string, string> Signal(string label, params (string Column, string Value)[] cells) 
        => new[] { ("PeakLabel", label) }.Concat(cells).ToDictionary(c => c.Item1, c => c.Item2);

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
}
