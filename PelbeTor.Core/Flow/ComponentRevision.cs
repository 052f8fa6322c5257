namespace PelbeTor.Core;

/// <summary>
/// Component revisions of saved results. A revision never overwrites its result: it is written to
/// &lt;original&gt;/component_revisions/&lt;revision&gt;, and the original marks the active one in
/// active_component_revision.json.
/// </summary>
public sealed class ComponentRevisionService
{
    public const string RevisionsFolder = "component_revisions";

    /// <summary>The original result folder of a folder that may be one of its revisions; any other folder maps to itself.</summary>
    public static string OriginalDirectory(string folder)
    {
        var full = ConvectionDataService.Normalize(folder);
        var parent = Path.GetDirectoryName(full);
        return parent is not null && string.Equals(Path.GetFileName(parent), RevisionsFolder, StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(parent)! : full;
    }

    /// <summary>Re-selects components of a saved result (no new inversion) and writes a new revision; returns its folder.</summary>
    /// <remarks>
    /// The saved distributions of the original are split again by the result writer's own
    /// ComponentSeparation (nothing is inverted), so MATLAB is not used: its paths are only recorded
    /// in the manifest. choices[i] is the component of signal i+1 (0 = the largest interior one).
    /// </remarks>
    public async Task<string> ReviseAsync(string folder, int[] choices, string matlabExecutable, string scientificCoreRoot, CancellationToken cancellation = default,
        bool[]? includedSignals = null, string? protocolOverride = null)
    {
        ArgumentNullException.ThrowIfNull(choices);
        var original = OriginalDirectory(folder);
        var source = ResultLoader.LoadExact(original);
        var snapshot = await new ProjectStore().LoadAsync(Path.Combine(original, ResultFiles.ProjectSnapshot), cancellation).ConfigureAwait(false);
        var protocol = protocolOverride ?? (string.IsNullOrWhiteSpace(snapshot.Settings.ComponentSeparationProtocol) ? ComponentSeparation.Protocol : snapshot.Settings.ComponentSeparationProtocol);
        bool censored = protocol.EndsWith("-censored", StringComparison.Ordinal);
        var rows = source.Summary.Rows;
        var columns = source.Distributions.Columns.Where(c => c.StartsWith("Distribution_", StringComparison.Ordinal)).ToArray();
        if (choices.Length != rows.Count || columns.Length != rows.Count || includedSignals is not null && includedSignals.Length != rows.Count)
            throw new InvalidDataException(UiText.L("Las elecciones no corresponden a las señales del resultado.", "The choices do not match the result's signals."));
        var diffusion = source.Distributions.GetNumericColumn("ObservedDiffusion_1e9m2s");
        var mass = source.Distributions.Columns.Contains("MolecularWeightDa") ? source.Distributions.GetNumericColumn("MolecularWeightDa") : [];
        // The same temperature, viscosity, threshold and spacing the calculation split with.
        double temperature = NativeAnalysisService.Read(source.Calibration.Rows[0], "OutputTemperatureK");
        string spacing = snapshot.Settings.GridSpacing == "linear" ? "linear" : "log10";
        var signals = new List<(int PeakNumber, string Suffix, DistributionSeparation Separation)>();
        var summary = new List<IReadOnlyDictionary<string, string>>();
        for (int i = 0; i < rows.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            var separation = ComponentSeparation.Separate(diffusion, mass, source.Distributions.GetNumericColumn(columns[i]), temperature, NativeScience.ReferenceViscosityPaS,
                NativeResultWriter.MomentRelativeThreshold, spacing, censored);
            var chosen = choices[i] > 0
                ? separation.Components.FirstOrDefault(c => c.Number == choices[i] && c.Eligible)
                  ?? throw new InvalidDataException(UiText.L($"La señal {i + 1} no tiene una componente elegible {choices[i]}.", $"Signal {i + 1} has no eligible component {choices[i]}."))
                : separation.Components.Where(c => !c.IsBoundary && c.Eligible).MaxBy(c => c.SignalFraction);
            var row = new Dictionary<string, string>(rows[i], StringComparer.Ordinal)
            {
                ["SelectedComponentNumber"] = (chosen?.Number ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["ComponentSelectionPolicy"] = choices[i] > 0 ? "manual" : "automatic",
                ["ComponentStatus"] = separation.Status,
            };
            if (includedSignals is not null) row["IncludedInResinSummary"] = includedSignals[i] ? "1" : "0";
            // With no interior component the row keeps the whole-distribution figures it had.
            if (chosen is { Moments: var m })
            {
                string N(double v) => NativeResultWriter.N(v);
                row["AverageObservedDiffusion_1e9m2s"] = N(m.AverageD); row["AverageHydrodynamicRadiusAngstrom"] = N(m.RhAngstrom);
                row["AverageMolecularWeightDa"] = N(m.NumberAverageMassDa); row["PrimaryMolecularWeightDa"] = N(m.PrimaryMassDa);
                row["WeightAverageMolecularWeightDa"] = N(m.WeightAverageMassDa); row["PDI"] = N(m.Pdi);
                row["SigmaLogFilteredDa"] = N(m.SigmaLogFiltered); row["SigmaLogDa"] = N(m.SigmaLog);
                if (row.ContainsKey("MeanD")) row["MeanD"] = N(m.AverageD);
            }
            summary.Add(row);
            signals.Add((i + 1, columns[i]["Distribution_".Length..], separation));
        }
        var revision = ConvectionDataService.NewFolder(Path.Combine(original, RevisionsFolder), "revision");
        foreach (var file in Directory.EnumerateFiles(original).Where(f => Path.GetFileName(f) != ResultFiles.ActiveComponentRevision))
            File.Copy(file, Path.Combine(revision, Path.GetFileName(file)));
        NativeResultWriter.WriteTable(revision, ResultFiles.Summary, new CsvTable(source.Summary.Columns.Concat(summary.SelectMany(r => r.Keys)).Distinct().ToArray(), summary.ToArray()));
        NativeResultWriter.WriteTable(revision, ResultFiles.Components, NativeResultWriter.Components(signals.Select(s => (s.PeakNumber, s.Separation))));
        NativeResultWriter.WriteTable(revision, ResultFiles.ComponentDistributions, NativeResultWriter.ComponentDistributions(diffusion, signals.Select(s => (s.Suffix, s.Separation))));
        NativeResultWriter.WriteTable(revision, ResultFiles.ComponentDiagnostics, NativeResultWriter.ComponentDiagnostics(signals.Select(s => (s.PeakNumber, s.Separation))));
        await File.WriteAllTextAsync(Path.Combine(revision, "component_manifest.json"), System.Text.Json.JsonSerializer.Serialize(new
        {
            protocol, original, createdUtc = DateTimeOffset.UtcNow, choices, includedSignals,
            selected = summary.Select(r => r["SelectedComponentNumber"]).ToArray(),
            distributionsSha256 = ConvectionDataService.Sha256(Path.Combine(original, ResultFiles.Distributions)),
            // No inversion runs here, so these stay unused; they are kept to show what was configured.
            matlabExecutable, scientificCoreRoot,
        }, JsonDefaults.Options), cancellation).ConfigureAwait(false);
        Func<string, string> e = System.Net.WebUtility.HtmlEncode;
        await File.WriteAllTextAsync(Path.Combine(revision, "component_revision.html"), "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Component revision</title></head><body>"
            + $"<h1>Component revision</h1><p>{e(original)} · protocol {e(protocol)} · no new inversion; the original result is unchanged.</p><ul>"
            + string.Concat(summary.Select(r => $"<li>{e(r.GetValueOrDefault("PeakLabel", ""))}: component {e(r["SelectedComponentNumber"])} ({e(r["ComponentSelectionPolicy"])}), D = {e(r.GetValueOrDefault("AverageObservedDiffusion_1e9m2s", ""))} ×10<sup>-9</sup> m²/s</li>"))
            + "</ul></body></html>", cancellation).ConfigureAwait(false);
        // Written last: until it exists the original stays the active result.
        await File.WriteAllTextAsync(Path.Combine(original, ResultFiles.ActiveComponentRevision),
            System.Text.Json.JsonSerializer.Serialize(new ActiveComponentRevision(Path.GetFileName(revision)), JsonDefaults.Options), cancellation).ConfigureAwait(false);
        return revision;
    }
}

/// <summary>Result folders changed by a component/membership edit, and the signal to show again afterwards.</summary>
public sealed record ComponentRevisionUpdate(string[] OriginalDirectories, string? SelectedDirectory, string? SelectedSignal, bool PersistMembership);

/// <summary>Saved distributions of result folders, for the distribution viewer.</summary>
public static class DistributionArchive
{
    const string SnapshotFile = "project_snapshot.resinatonce.json";

    /// <summary>Every result folder at or below root (a folder holding a project snapshot), revisions mapped to their original.</summary>
    public static string[] DiscoverFolders(string root)
    {
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(root);
        return Directory.EnumerateFiles(root, SnapshotFile, SearchOption.AllDirectories)
            .Select(f => ComponentRevisionService.OriginalDirectory(Path.GetDirectoryName(f)!))
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>One record per signal of the result folder.</summary>
    public static IEnumerable<DistributionRecord> Load(string folder)
    {
        var original = ComponentRevisionService.OriginalDirectory(folder);
        var results = ResultLoader.Load(original);
        var project = System.Text.Json.JsonSerializer.Deserialize<AnalysisProject>(File.ReadAllText(Path.Combine(original, SnapshotFile)), JsonDefaults.Options)
                      ?? throw new InvalidDataException("Empty project snapshot: " + original);
        var runPath = Path.Combine(original, ResultFiles.Run);
        var run = File.Exists(runPath) ? System.Text.Json.JsonSerializer.Deserialize<RunRecord>(File.ReadAllText(runPath), JsonDefaults.Options) : null;
        var hash = ConvectionDataService.Sha256(Path.Combine(results.OutputDirectory, ResultFiles.Distributions));
        string calibration = string.IsNullOrWhiteSpace(project.Settings.MolecularCalibration) ? "" : MolecularCalibration.Description(project.Settings);
        var diffusion = results.Distributions.GetNumericColumn("ObservedDiffusion_1e9m2s");
        var mass = results.Distributions.Columns.Contains("MolecularWeightDa") ? results.Distributions.GetNumericColumn("MolecularWeightDa") : diffusion.Select(_ => double.NaN).ToArray();
        string resin = Path.GetFileName(Path.TrimEndingDirectorySeparator(project.Sample.DataRoot)), ramp = "exp. " + project.Sample.ExperimentExpression;
        bool complete = results.DistributionContracts?.CaptureStatus == "complete";
        var columns = results.Distributions.Columns.Where(c => c.StartsWith("Distribution_", StringComparison.Ordinal)).ToArray();
        return columns.Select((column, i) =>
        {
            var weights = results.Distributions.GetNumericColumn(column);
            var signal = results.Summary.Rows.ElementAtOrDefault(i)?.GetValueOrDefault("PeakLabel") ?? column["Distribution_".Length..];
            DistributionRecordContract? contract = null;
            if (complete)
            {
                var d = DistributionMeasure.FromIntegrated(diffusion, weights, "D", "1e-9 m2/s", "number", "input-response", NativeResultWriter.MomentRelativeThreshold,
                    project.Settings.GridSpacing == "linear" ? "linear" : "log10");
                contract = new(d, mass.Count(m => double.IsFinite(m) && m > 0) >= 2
                    ? DistributionMeasureAdapters.TransformMapped(d, values => SavedMass(diffusion, mass, values), "M", "Da", CancellationToken.None, false) : null);
            }
            return new DistributionRecord
            {
                Folder = original, Suffix = column["Distribution_".Length..], PeakNumber = i + 1, Results = results,
                Identity = $"{resin} · {ramp} · {signal}", Resin = resin, Ramp = ramp, Signal = signal, SourceHash = hash, Calibration = calibration,
                RunStatus = run?.Status ?? "", Contract = contract, Diffusion = diffusion, Mass = mass, Original = weights,
            };
        }).ToArray();
    }

    /// <summary>
    /// M at any D (centres and edges) from the saved D/M columns, linear in log D–log M between and
    /// beyond the saved bins: exact for the power laws the molecular models are, and it keeps the
    /// saved masses as the authority.
    /// </summary>
    static double[] SavedMass(double[] diffusion, double[] mass, double[] values)
    {
        var pairs = diffusion.Zip(mass).Where(p => p.First > 0 && double.IsFinite(p.Second) && p.Second > 0).Select(p => (X: Math.Log(p.First), Y: Math.Log(p.Second))).OrderBy(p => p.X).ToArray();
        return values.Select(v =>
        {
            if (!(v > 0)) return double.NaN;
            double x = Math.Log(v);
            int found = Array.FindIndex(pairs, p => p.X >= x), k = found < 0 ? pairs.Length - 1 : Math.Max(found, 1);
            var (a, b) = (pairs[k - 1], pairs[k]);
            return Math.Exp(a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X));
        }).ToArray();
    }
}
