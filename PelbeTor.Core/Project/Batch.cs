using System.Globalization;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>One row of the batch grid: a ramp of a resin with its own configuration.</summary>
public sealed class BatchSample : NotifyingModel
{
    Guid _id = Guid.NewGuid();
    string _name = "", _projectName = "", _status = "Pendiente";
    string? _lastOutputDirectory;
    bool _enabled = true, _stagedForAssay;
    SampleConfiguration _configuration = new();

    public Guid Id { get => _id; set => SetProperty(ref _id, value); }
    public string Name { get => _name; set { if (SetProperty(ref _name, value)) OnPropertyChanged(nameof(Display)); } }
    public string ProjectName { get => _projectName; set => SetProperty(ref _projectName, value); }
    public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }
    /// <summary>Marked for the next assay run without being enabled for the whole batch.</summary>
    public bool StagedForAssay { get => _stagedForAssay; set => SetProperty(ref _stagedForAssay, value); }
    public string Status { get => _status; set => SetProperty(ref _status, value); }
    public string? LastOutputDirectory { get => _lastOutputDirectory; set => SetProperty(ref _lastOutputDirectory, value); }
    public SampleConfiguration Configuration
    {
        get => _configuration;
        set { if (SetProperty(ref _configuration, value ?? new())) RefreshPreparation(); }
    }

    [JsonIgnore] public string DataRoot => Configuration.DataRoot;
    [JsonIgnore] public string ExperimentExpression => Configuration.ExperimentExpression;
    [JsonIgnore] public int ProcessNumber => Configuration.ProcessNumber;
    [JsonIgnore] public string Display => $"{Name} · exp. {Configuration.ExperimentExpression}";
    /// <summary>Gradient range of the ramp as detected (percent of the maximum gradient), or a dash before detection.</summary>
    [JsonIgnore]
    public string GradientDisplay => Configuration is { MinimumGradientPercent: { } lo, MaximumGradientPercent: { } hi }
        ? string.Create(CultureInfo.InvariantCulture, $"{lo:0.#}–{hi:0.#} %")
        : "—";

    /// <summary>The configuration was edited in place (weighings, range): every derived column must be re-read.</summary>
    public void RefreshPreparation() => OnPropertyChanged(string.Empty);
}

/// <summary>A finished (or pending) ramp of a batch as the reports see it.</summary>
public sealed record BatchReportEntry(AnalysisProject Project, RunRecord Run, ResultBundle? Results)
{
    /// <summary>Automatic report calibration this entry was accepted under, when any.</summary>
    public BatchReportAudit? ReportCalibration { get; init; }
    /// <summary>Where a restored entry came from, when it was read back from an exported backup.</summary>
    public BatchEntryBackup? Backup { get; init; }
    [JsonIgnore] public Guid RunId => Run.RunId;
    [JsonIgnore] public string OutputDirectory => Run.OutputDirectory;
}

public sealed record BatchEntryBackup(string FolderName, string OriginalConversionFingerprint);

/// <summary>The batch shown on screen: its entries and the folder and report files they were written to.</summary>
public sealed record BatchResultSnapshot(BatchReportEntry[] Entries, string OutputDirectory, string ReportPath, string SummaryReportPath);
