/*
 * Checks how projects, batch entries, preferences and result folders survive copying and disk
 * round trips. Each test works under its own temporary folder, which Dispose deletes. Clone must
 * give an independent copy, and ProjectStore must reload a saved project and refuse another
 * schema. The preferences store must start from defaults, and ResultLoader must require the
 * summary and calibration tables.
 */
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Tests.Project;

public sealed class ProjectPersistenceTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "pelbetor-project-" + Guid.NewGuid().ToString("N"));
    public ProjectPersistenceTests() => Directory.CreateDirectory(_dir);
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void CloneIsDeepAndLeavesTheFilePathBehind()
    {
        var project = new AnalysisProject { Name = "P", ProjectFilePath = "/x/p.resinatonce.json" };
        project.Sample.DataRoot = "/data";
        // Changing the copy's data root must leave the original untouched; the project id is kept
        // and the file path is cleared.
        var copy = AnalysisRunner.Clone(project);
        copy.Sample.DataRoot = "/other";
        Assert.Equal("/data", project.Sample.DataRoot);
        Assert.Equal(project.ProjectId, copy.ProjectId);
        Assert.Null(copy.ProjectFilePath);
    }

    [Fact]
    public void CloneKeepsAnEntrysResultTables()
    {
        var results = new ResultBundle { OutputDirectory = "/r", Summary = new CsvTable(["PDI"], [new Dictionary<string, string> { ["PDI"] = "1.2" }]) };
        var entry = new BatchReportEntry(new AnalysisProject(), new RunRecord { RunId = Guid.NewGuid(), OutputDirectory = "/r" }, results);
        // The copy keeps the result tables and run id but holds a different project instance.
        var copy = AnalysisRunner.Clone(entry);
        Assert.Equal("1.2", copy.Results!.Summary.Rows[0]["PDI"]);
        Assert.Equal(entry.RunId, copy.RunId);
        Assert.NotSame(entry.Project, copy.Project);
    }

    [Fact]
    public async Task SaveThenLoadRoundTripsAndRecordsThePath()
    {
        var project = new AnalysisProject { Name = "Resinas", SampleName = "M1" };
        project.Sample.SoluteMassMg = 10; project.Sample.SolventMassMg = 600;
        project.Settings.GridSize = 64;
        var path = Path.Combine(_dir, "p.resinatonce.json");
        await new ProjectStore().SaveAsync(project, path);
        var loaded = await new ProjectStore().LoadAsync(path);
        Assert.Equal(project.ProjectId, loaded.ProjectId);
        // TotalMassMg is derived from the two masses: 10 + 600 = 610.
        Assert.Equal(610, loaded.Sample.TotalMassMg);
        Assert.Equal(64, loaded.Settings.GridSize);
        // Loading records the file it came from as a full path.
        Assert.Equal(Path.GetFullPath(path), loaded.ProjectFilePath);
    }

    [Fact]
    public async Task LoadRefusesAnotherSchema()
    {
        var path = Path.Combine(_dir, "old.json");
        // Written with the current options but an older schema string, which LoadAsync must
        // reject.
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new AnalysisProject { Schema = "resinatonce.project.v6" }, JsonDefaults.Options));
        await Assert.ThrowsAsync<InvalidDataException>(() => new ProjectStore().LoadAsync(path));
    }

    [Fact]
    public void PreferencesStartFromDefaultsAndPersist()
    {
        var store = new ApplicationPreferencesStore(Path.Combine(_dir, "prefs", "preferences.json"));
        // No preferences file exists yet, so the defaults come back, with "es" as the language.
        var preferences = store.Load();
        Assert.Equal("es", preferences.Language);
        preferences.DisplayTheme = "dark";
        store.Save(preferences);
        Assert.Equal("dark", store.Load().DisplayTheme);
    }

    [Fact]
    public async Task ResultLoaderNeedsSummaryAndCalibrationAndReadsQuotedCells()
    {
        var folder = Path.Combine(_dir, "run");
        Directory.CreateDirectory(folder);
        // Task.Run lets the synchronous Load be checked with ThrowsAsync; the empty folder has
        // neither required table.
        await Assert.ThrowsAsync<InvalidDataException>(() => Task.Run(() => ResultLoader.Load(folder)));
        // A cell holding a comma and quotes checks that CSV quoting survives the writer and the
        // loader.
        var table = new CsvTable(["PeakLabel", "PDI"], [new Dictionary<string, string> { ["PeakLabel"] = "CH, \"ar\"", ["PDI"] = "1.5" }]);
        await BatchExport.WriteCsvAsync(Path.Combine(folder, ResultFiles.Summary), table);
        await BatchExport.WriteCsvAsync(Path.Combine(folder, ResultFiles.Calibration), new CsvTable(["X"], []));
        var results = ResultLoader.Load(folder);
        Assert.Equal("CH, \"ar\"", results.Summary.Rows[0]["PeakLabel"]);
        // No attenuations file was written, yet the loader returns an empty table instead of
        // failing.
        Assert.Empty(results.Attenuations.Rows);
    }
}
