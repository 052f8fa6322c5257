/*
 * Opens a saved project and keeps the in-memory project and the observable UI collections in step.
 * It also writes audit entries to project and run files and to a capped on-screen feed, and builds
 * a measured-D support proposal from a cloned project. Opening loads and validates a candidate
 * project and its last batch before it replaces the current one, then refreshes collections,
 * settings and bindings, and may load a run. SyncProjectCollections and SyncCollectionsFromProject
 * copy in opposite directions, and saving calls the first so the file holds what the UI shows.
 * IsBusy guards opening and gates the diffusion commands.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Every load and validation of the candidate and its batch happens before _project is
    /// assigned, so an exception there leaves the open project in place. Because the finally block
    /// clears IsBusy, a failure never leaves the view model locked.
    /// </summary>
    public async Task OpenProjectFileAsync(string path)
    {
        // A concurrent open is rejected rather than queued. A declined recovery prompt returns
        // before IsBusy is set.
        if (IsBusy) throw new InvalidOperationException("Finish the current operation first.");
        if (!await ConfirmRecoveryReplacementAsync()) return;
        try
        {
            IsBusy = true;
            var candidate = await _projectStore.LoadAsync(path);
            int membership = await RestoreSummaryMembershipAsync(candidate);
            var candidateBatch = await new BatchResultService().LoadAsync(candidate.LastBatchDirectory, candidate.Name);
            if (candidateBatch is not null)
            {
                ValidateBatchDisplay(candidateBatch);
                // Only entries with results whose run status is "Completado" have their displays
                // validated.
                foreach (var candidateEntry in candidateBatch.Entries.Where(e => e.Results is not null && e.Run.Status == "Completado"))
                    ValidateResultDisplay(candidateEntry.Project, candidateEntry.Run, candidateEntry.Results!);
            }
            _project = candidate; _recoveryRevision++;
            if (membership > 0)
                AddAuditFeed("Summary membership", $"{membership} reporting decisions restored for subsequent calculations; independent signals remain calculated.");
            await RestoreControlDiffusionAsync();
            // A project opened from a run's snapshot copy loses its file path.
            // SaveProjectIfKnownAsync then skips writing, so later saves never overwrite the
            // snapshot inside the run folder.
            if (Path.GetFileName(path).Equals("project_snapshot.resinatonce.json", StringComparison.OrdinalIgnoreCase))
                _project.ProjectFilePath = null;
            ClearResultViews();
            // A blank root, or one pointing at a packaged versioned core such as
            // "...\ResinDrareDex-1.2.3-win-x64\ScientificCore\", is replaced by the root found
            // beside the running application.
            if (string.IsNullOrWhiteSpace(_project.Settings.ProjectRoot) ||
                System.Text.RegularExpressions.Regex.IsMatch(_project.Settings.ProjectRoot, @"ResinDrareDex-\d+\.\d+\.\d+-win-x64[/\\]ScientificCore[/\\]?$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                _project.Settings.ProjectRoot = LocateProjectRoot(); AddAuditFeed("Scientific core", "New calculations use the current application's core. Existing results and snapshots remain unchanged.");
            }
            SyncCollectionsFromProject();
            BatchSamples.Clear(); foreach (var sample in _project.Samples) BatchSamples.Add(sample);
            // The backing field is set directly, so the SelectedBatchSample notification is raised
            // by hand further down. The matching batch entry takes the project's sample as its
            // configuration.
            _selectedBatchSample = BatchSamples.FirstOrDefault(s=>SameResultAcquisition(s.Configuration,_project.Sample));
            if(_selectedBatchSample is not null) _selectedBatchSample.Configuration=_project.Sample;
            await HydrateRampDescriptionsAsync();
            RetainScientificConfigurationBaseline();
            OnPropertyChanged(nameof(SelectedBatchSample)); RaiseAllProjectProperties();
            if (candidateBatch is not null) ApplyBatchSnapshot(candidateBatch);
            RestoreBatchResultDetail(); StatusText = "Proyecto abierto"; StatusDetail = path; AddAuditFeed("Proyecto", "Abierto " + path);
            if (Directory.Exists(DataRoot)) await DiscoverExperimentsAsync();
            // A recorded control run that is still listed in Runs takes priority. IsBusy is
            // cleared before LoadRunAsync, ahead of the finally block.
            if (_project.ActiveControlMolecularRunId is { } controlRunId && Runs.FirstOrDefault(r => r.RunId == controlRunId) is { } control)
            {
                IsBusy = false;
                await LoadRunAsync(control); CurrentPageIndex = 4;
            }
            else if (HasControlDiffusionResult)
            {
                // Completed runs are scanned newest first, and only the first whose snapshot
                // sample has the same acquisition as the current sample is loaded. Page 4 is
                // selected even when none matches.
                foreach (var run in Runs.Where(r => r.Status == "Completado").OrderByDescending(r => r.StartedUtc))
                {
                    var snapshot = Path.Combine(run.OutputDirectory, "project_snapshot.resinatonce.json");
                    if (File.Exists(snapshot) && SameResultAcquisition((await _projectStore.LoadAsync(snapshot)).Sample, _project.Sample)) { IsBusy = false; await LoadRunAsync(run); break; }
                }
                CurrentPageIndex = 4;
            }
            // Runs last, after all refreshes, so the restored state counts as the saved baseline.
            MarkRecoverySaved();
        }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// Copies the UI collections back into the project and stamps ModifiedUtc. It must precede any
    /// save, or edits made only in the collections would be lost.
    /// </summary>
    private void SyncProjectCollections()
    {
        _project.Sample.Peaks = Peaks.ToList(); _project.Sample.References = References.ToList();
        _project.Runs = Runs.ToList(); _project.Samples = BatchSamples.ToList(); _project.ModifiedUtc = DateTimeOffset.UtcNow;
    }
    /// <summary>
    /// Runs are shown newest first. BatchSamples is not refreshed here; the caller does that
    /// separately.
    /// </summary>
    private void SyncCollectionsFromProject()
    {
        Peaks.Clear(); foreach (var p in _project.Sample.Peaks) Peaks.Add(p);
        References.Clear(); foreach (var r in _project.Sample.References) References.Add(r);
        Runs.Clear(); foreach (var r in _project.Runs.OrderByDescending(item => item.StartedUtc)) Runs.Add(r);
        SpectrumUpdated?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Does nothing for a project that has never been saved to a file.
    /// </summary>
    private async Task SaveProjectIfKnownAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_project.ProjectFilePath)) return;
        SyncProjectCollections(); await _projectStore.SaveAsync(_project, _project.ProjectFilePath, cancellationToken);
        MarkRecoverySaved();
    }
    /// <summary>
    /// The same entry goes to the project-level log and to the run folder's audit.jsonl, then to
    /// the on-screen feed.
    /// </summary>
    private async Task AuditAsync(string action, string detail, Guid? runId, string runDirectory, CancellationToken cancellationToken)
    {
        var entry = new AuditEvent { ProjectId = _project.ProjectId, RunId = runId, Action = action, Detail = detail };
        await _traceability.AppendAuditAsync(GetProjectAuditPath(), entry, cancellationToken);
        await _traceability.AppendAuditAsync(Path.Combine(runDirectory, "audit.jsonl"), entry, cancellationToken);
        AddAuditFeed(action, detail);
    }
    /// <summary>
    /// For a project file "C:\p\a.json" the log is "C:\p\a.audit.jsonl". Without a file, the log
    /// sits in the output root, which is created first, under the sanitized project name.
    /// </summary>
    private string GetProjectAuditPath()
    {
        if (!string.IsNullOrWhiteSpace(_project.ProjectFilePath)) return Path.ChangeExtension(_project.ProjectFilePath, ".audit.jsonl");
        Directory.CreateDirectory(Settings.OutputRoot);
        return Path.Combine(Settings.OutputRoot, $"{SafeName(ProjectName)}.audit.jsonl");
    }
    private void AddAuditFeed(string action, string detail)
    {
        // Newest entries go first, and the feed is trimmed from the end to 100 lines.
        AuditFeed.Insert(0, $"{DateTime.Now:HH:mm:ss}  {action} · {detail}"); while (AuditFeed.Count > 100) AuditFeed.RemoveAt(AuditFeed.Count - 1);
    }
    private void AppendLog(string line)
    {
        LogText += line + Environment.NewLine;
        // Past 100,000 characters only the last 80,000 are kept, so trimming happens occasionally
        // rather than on every append.
        if (LogText.Length > 100000) LogText = LogText[^80000..];
    }
    private void ShowError(string title, Exception exception)
    {
        // Records the error for reporting, updates the status bar and log, then shows a modal box
        // with translated title and message.
        AppErrorReporter.Write(exception, title);
        StatusText = title; StatusDetail = exception.Message; AppendLog($"ERROR: {exception}");
        System.Windows.MessageBox.Show(UiText.T(exception.Message),UiText.T(title),MessageBoxButton.OK,MessageBoxImage.Error);
    }
    private void RaiseResultCommandStates()
    {
        GenerateReportCommand.RaiseCanExecuteChanged(); OpenOutputCommand.RaiseCanExecuteChanged();
    }
    private void RaiseAllProjectProperties()
    {
        OnPropertyChanged(nameof(ControlDiffusionMessage)); OnPropertyChanged(nameof(HasControlDiffusionResult)); OnPropertyChanged(nameof(ControlDiffusionValues)); OnPropertyChanged(nameof(ControlDiffusionOrigin));
        foreach (var property in new[]{nameof(MolecularModels),nameof(MolecularModel),nameof(ApplyConcentrationCorrection),
            nameof(MolecularModelLabel),nameof(MolecularModelWarning),nameof(ConcentrationSystems),nameof(ConcentrationSystem),nameof(ConcentrationLaws),nameof(ConcentrationLaw),nameof(IsConstantConcentrationLaw),nameof(ConcentrationNu),nameof(ConcentrationK),nameof(ConcentrationParameterSource)}) OnPropertyChanged(property);
        NotifyTemperatureContext();
        foreach (var property in new[]{nameof(ProjectName),nameof(SampleName),nameof(DataRoot),nameof(ExperimentExpression),
            nameof(ProcessNumber),nameof(SoluteMassMg),nameof(SolventMassMg),nameof(TotalMassMg),
            nameof(Settings),nameof(ProjectFileLabel),nameof(PreparationTitle),nameof(PreparationSource),nameof(PreparationNote),nameof(PreparationIdentity),
            nameof(PeakSearchRadiusPpm),nameof(UiLanguage),nameof(SampleHeader),nameof(DataSummary),nameof(ExperimentSummary),nameof(PeakCountSummary),nameof(ReferenceCountSummary),nameof(CalibrationDescription),nameof(BuiltInProbeType),nameof(ReferencePresets)})
            OnPropertyChanged(property);
    }
    private static DataView ToResinSummaryView(IReadOnlyList<BatchReportEntry> entries)
        => ToDataView(ResinSummaryPresentation.Create(entries, UiText.Language));
    /// <summary>
    /// Invalid file-name characters become underscores, so "a/b" yields "a_b". An empty or blank
    /// result falls back to "muestra".
    /// </summary>
    private static string SafeName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "muestra" : safe;
    }
    /// <summary>
    /// Walks up from the application folder, then from the working folder. At each level it prefers
    /// a ScientificCore subfolder that contains runDaltailAnalysis.m, then the folder itself, and
    /// falls back to the working folder.
    /// </summary>
    private static string LocateProjectRoot()
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            for (var directory = new DirectoryInfo(start); directory is not null; directory = directory.Parent)
            {
                var payload = Path.Combine(directory.FullName,"ScientificCore"); if (File.Exists(Path.Combine(payload,"runDaltailAnalysis.m"))) return payload;
                if (File.Exists(Path.Combine(directory.FullName,"runDaltailAnalysis.m"))) return directory.FullName;
            }
        }
        return Directory.GetCurrentDirectory();
    }
    /// <summary>
    /// The project's current sample replaces any batch entry for the same sample and experiment and
    /// is appended last. Disabled samples are dropped before selections are built.
    /// </summary>
    public QualitySelection[] QualityCurrentSelections()=>BatchSamples.Select(s=>s.Configuration).Where(s=>!SameSampleExperiment(s,_project.Sample)).Append(_project.Sample).Where(s=>s.Enabled).Select(SelectionForSample).ToArray();
    /// <summary>
    /// Only folders that exist are kept, mapped to their original directory and deduplicated
    /// without regard to case.
    /// </summary>
    public IEnumerable<string> QualityResultFolders()=>_reportEntries.Select(e=>e.Run.OutputDirectory).Concat(DistributionResultFolders()).Where(Directory.Exists).Select(ComponentRevisionService.OriginalDirectory).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// The current result folder comes from the loaded run, else from the results. An empty string
    /// is removed by the Directory.Exists filter.
    /// </summary>
    public IEnumerable<string> DistributionResultFolders()=>BatchSamples.Select(s=>s.LastOutputDirectory).Append(_resultRun?.OutputDirectory??_results?.OutputDirectory??"").Where(Directory.Exists).Select(ComponentRevisionService.OriginalDirectory).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Everything below works on a clone, so the caller's project is never modified by the preview.
    /// </summary>
    internal static SampleDiffusionSupportProposal PreviewSelectedMeasuredD(AnalysisProject project,double minimum,double maximum,CancellationToken ct)
    {
        var diagnostic=AnalysisRunner.Clone(project);
        var standards=diagnostic.Sample.References.Where(r=>r.Enabled).ToArray();
        // ReferenceFactorTransfer conserva, a propósito, la evidencia transferida como evidencia
        // inmutable de la calibración externa. La copia diagnóstica, en cambio, vuelve a una rampa
        // local sin referencias y sus señales buscan sus propios máximos; no se reutilizan la
        // asociación ni la ventana internas de la otra rampa.
        var transferred=diagnostic.Sample.ReferenceFactorTransfer?.Source.Evidence.Spec;
        var signals=diagnostic.Sample.Peaks.Where(p=>p.Enabled).ToArray();
        // At least one enabled sample signal is required, since the first prepared signal provides
        // the shared axis below.
        if(signals.Length==0)throw new InvalidOperationException(UiText.Language=="es"?"No hay señales de muestra seleccionadas fuera de las referencias. El mapa analiza la región espectral al calcular.":"No sample signals are selected outside the reference regions. The map screens its spectral region when calculated.");
        if(!string.IsNullOrWhiteSpace(diagnostic.Sample.SelectionMappingError))throw new InvalidOperationException(UiText.Language=="es"?"Revise primero la asignación de las señales de esta rampa.":"Review this ramp’s signal assignment first.");
        // La propuesta externa describe el área de la señal a este caudal/concentración; no hereda
        // referencias internas de la otra rampa antes de probar que esta rampa sí las contiene.
        diagnostic.Sample.References=new();
        diagnostic.Sample.ReferenceAssignmentErrors.Clear();
        diagnostic.Sample.ReferenceFactorTransfer=null;
        diagnostic.Sample.NoInternalReferenceDecision=null;
        diagnostic.Settings.AutomaticSupport=null;
        var expression=PelbeTor.Core.ExperimentExpression.Parse(diagnostic.Sample.ExperimentExpression);
        var trace=new TraceabilityService();
        string SpectralSourceFingerprint()=>TraceabilityService.ContentFingerprint(trace.CreateInputManifestAsync(diagnostic.Sample.DataRoot,expression,diagnostic.Sample.ProcessNumber,ct).GetAwaiter().GetResult());
        // A fingerprint of the input manifest taken before reading is compared after the proposal.
        // A difference means the spectra changed mid-read, and the estimate is rejected.
        string before=SpectralSourceFingerprint();
        AnalysisRunner.Validate(diagnostic,true);
        // La propuesta Dm debe usar el mismo área numérica estabilizada que calculará la ejecución:
        // en HPLC/al variar el caudal el ancho/apodización de cada rampa cambia el área tabulada.
        var prepared=new NativeAnalysisService().Compute(diagnostic,AnalysisRunner.CreateJob(diagnostic,new RunRecord{RunId=Guid.NewGuid()}),null,ct,true);
        var samples=signals.Select((peak,index)=>PrepareSignal(ExtractForRead(prepared.Thread,peak,diagnostic.Settings,trace,expression)[0],index)).ToArray();
        // Each signal is scaled by its largest absolute intensity, so [2, -4] becomes [0.5, -1].
        // An all-zero signal is left unscaled to avoid dividing by zero.
        var normalized=samples.Select(s=>{var norm=s.Intensity.Select(Math.Abs).Max();return s.Intensity.Select(y=>norm>0?y/norm:y).ToArray();}).ToArray();
        // All signals are assumed to share the first prepared signal's BSi axis.
        var proposal=SampleDiffusionLinearDiagnostic.Suggest(samples[0].BSi,normalized,minimum,maximum,signals.Select(p=>p.Ppm).ToArray(),ct:ct);
        if(before!=SpectralSourceFingerprint())throw new InvalidOperationException(UiText.Language=="es"?"Los espectros cambiaron durante la lectura. Repita la estimación.":"Spectra changed while reading. Repeat the estimate.");
        return proposal;
    }
    public AsyncRelayCommand EstimateDiffusionSpaceCommand { get; private set; } = null!;
    public AsyncRelayCommand ApplyDiffusionSpaceCommand { get; private set; } = null!;
    public AsyncRelayCommand PreviewBatchMeasuredDCommand { get; private set; } = null!;
    public string DiffusionSpaceStatus => _diffusionSpaceStatus;
    private void InitializeDistributionSupportCommands()
    {
        EstimateDiffusionSpaceCommand = new(_=>EstimateDiffusionSpaceAsync(),_=>!IsBusy);
        // Applying needs a proposal that can be applied, built for the current scientific context,
        // and for a sample with no signal-mapping error.
        ApplyDiffusionSpaceCommand = new(_=>ApplyDiffusionSpaceAsync(),_=>!IsBusy&&_diffusionSpaceProposal?.CanApply==true&&_diffusionProposalContext==ScientificContextFingerprint&&_diffusionProposalSample?.SelectionMappingError.Length==0);
        PreviewBatchMeasuredDCommand = new(_=>PreviewBatchMeasuredDAsync(),_=>!IsBusy);
        // When the language, the selected sample or the data source changes, the status text is
        // rebuilt. A proposal from another context is flagged as stale, and the apply command
        // re-evaluates.
        PropertyChanged += (_,e)=>{ if(e.PropertyName is nameof(SelectedLanguage) or nameof(SelectedBatchSample) or nameof(ExperimentExpression) or nameof(DataRoot) or nameof(ProcessNumber))
            { RefreshDistributionSupportReview(); if(_diffusionSpaceProposal is { } p){_diffusionSpaceStatus=_diffusionProposalContext==ScientificContextFingerprint?p.Describe(UiText.Language)+DiffusionMappingNotice(_diffusionProposalSample):(UiText.Language=="es"?"Propuesta de otra rampa/configuración. Estime el espacio de la rampa actual antes de aplicar.":"Proposal for another ramp/configuration. Estimate current-ramp support before applying.");OnPropertyChanged(nameof(DiffusionSpaceStatus));ApplyDiffusionSpaceCommand.RaiseCanExecuteChanged();}}};
    }
}
