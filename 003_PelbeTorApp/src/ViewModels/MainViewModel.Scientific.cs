/*
 * Retains scientific results in the editable project: family map revisions, experimental reviews
 * and imported summary-membership decisions. It also builds the read-only snapshots that help and
 * region tools work from, and saves help preferences. Each retain method compares a context string
 * captured by the caller with the current ScientificContextFingerprint and refuses while IsBusy.
 * Only after those checks pass does it add to the project, call MarkRecoveryDirty and raise a
 * property change. Summary membership runs as an instance wrapper that gathers the samples, then a
 * static loop that reads each output folder's project snapshot and results and applies them to
 * every sample.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Adds a snapshot of the revision to the project's history without replacing existing entries.
    /// Changes are made on clones of the result project and report entries, and the live fields are
    /// assigned only after a second context check.
    /// </summary>
    public void RetainFamilyMapRevision(FamilyMapCalibrationRevision revision,string capturedContext,CancellationToken ct=default){
        ct.ThrowIfCancellationRequested();
        // The snapshot is taken first so that later edits to the caller's revision cannot reach
        // the retained copy; the synthetic-source check also reads the snapshot.
        var retained=revision.Snapshot(ct);
        if(IsBusy||capturedContext!=ScientificContextFingerprint||retained.SourceSynthetic)throw new InvalidOperationException("Reopen the current experimental map before retaining a global family revision.");
        // A null history counts as empty. The list is new, so the project's current list is
        // untouched until the assignment at the end.
        var merged=(_project.FamilyMapRevisions??new List<FamilyMapCalibrationRevision>()).Append(retained).ToList();
        // Validation runs before any field is assigned, so an exception here leaves the view model
        // as it was.
        FamilyMapCalibration.ValidateCollection(merged,ct);
        // Publish a complete, isolated run context rather than only the top-level
        // project pointer. Reports and scientific helpers may consult imported
        // standardized entries, so every same-resin competing series must project
        // the same append-only revision history before reporting becomes assured.
        var published=_resultProject is null?null:AnalysisRunner.Clone(_resultProject);
        // Each entry is a `with` copy holding a cloned Project, so the history written below goes
        // only into this attempt, not into the live _reportEntries.
        var reportAttempt=_reportEntries.Select(e=>e with{Project=AnalysisRunner.Clone(e.Project)}).ToArray();
        // Only projects whose resin context equals the captured context receive the merged
        // history; others keep their own.
        if(published is not null&&ScientificReviewReporting.ResinContext(published)==capturedContext)
            published.FamilyMapRevisions=merged.Select(r=>r.Snapshot(ct)).ToList();
        foreach(var entry in reportAttempt.Where(e=>ScientificReviewReporting.ResinContext(e.Project)==capturedContext))
            entry.Project.FamilyMapRevisions=merged.Select(r=>r.Snapshot(ct)).ToList();
        ct.ThrowIfCancellationRequested();
        // A context change or a busy state that began during the cloning aborts here and the
        // clones are discarded.
        if(capturedContext!=ScientificContextFingerprint||IsBusy)throw new OperationCanceledException("The experimental context changed; no family revision retained.",ct);
        // The three assignments follow all checks, so the result project, report entries and
        // project history change together.
        _resultProject=published;
        _reportEntries=reportAttempt;
        _project.FamilyMapRevisions=merged;
        MarkRecoveryDirty();
        OnPropertyChanged(nameof(FamilyMapRevisions));
        SetScientificStatusDetail("Conversión familiar global conservada como nueva revisión independiente, sin alterar el cálculo aceptado. Guarde el proyecto.","Global family conversion retained as a new standalone revision without changing the accepted calculation. Save the project.");
    }
    /// <summary>
    /// Returns a copy of the current spectrum and its acquisition only when the spectrum is
    /// provably the processed file of an acquisition in the sample's experiment expression;
    /// otherwise both are null. The identity string is returned in every case.
    /// </summary>
    public (SpectrumData? Spectrum, NumericExperimentInfo? Acquisition, string Identity) CreateRegionSnapshot()
    {
        // Resolve the acquisition through the same native tables used by
        // calibration selection. A selected 2D/multi-acquisition record must
        // never be promoted by using the signal parent's Directory field, which
        // contains several acquisitions. If resolution or source binding is not
        // certain, decline the snapshot and leave all retained work untouched.
        var context=CreateScientificHelpContext();
        // HasSpectrum already requires the source-path match, so a spectrum from another folder
        // stops here.
        if(context.Busy||!context.HasSpectrum||_spectrum is null)return(null,null,context.Identity);
        var experimentNumbers=PelbeTor.Core.ExperimentExpression.Parse(context.Sample.ExperimentExpression);
        // The acquisition must both carry the spectrum's experiment number and appear in the
        // parsed expression; the first match is used.
        var acquisition=context.Acquisitions.FirstOrDefault(a=>a.Number==_spectrum.ExperimentNumber&&experimentNumbers.Contains(a.Number));
        if(acquisition is null)return(null,null,context.Identity);
        // For example, acquisition Directory "D:\r\12" with ProcessNumber 1 gives
        // "D:\r\12\pdata\1\1r". Invariant culture keeps the number's digits culture-independent.
        var expectedSource=Path.Combine(acquisition.Directory,"pdata",context.Sample.ProcessNumber.ToString(CultureInfo.InvariantCulture),"1r");
        // GetFullPath normalizes both paths before the case-insensitive compare. A blank source
        // path declines early instead of reaching GetFullPath.
        if(string.IsNullOrWhiteSpace(_spectrum.SourcePath)||!string.Equals(Path.GetFullPath(_spectrum.SourcePath),Path.GetFullPath(expectedSource),StringComparison.OrdinalIgnoreCase))
            return(null,null,context.Identity);
        // The arrays are cloned, so the caller cannot change the live spectrum through the
        // returned copy.
        return(new SpectrumData{ExperimentNumber=_spectrum.ExperimentNumber,SourcePath=_spectrum.SourcePath,Ppm=(double[])_spectrum.Ppm.Clone(),Intensity=(double[])_spectrum.Intensity.Clone()},acquisition,context.Identity);
    }
    public string HelpComputeProfile=>_preferences.HelpComputeProfile;
    public bool ProactiveHelpEnabled=>_preferences.ProactiveHelpEnabled;
    public bool ProactivePopupsEnabled=>_preferences.ProactivePopupsEnabled;
    /// <summary>
    /// The preferences are copied, modified, saved and then swapped in. If Save throws,
    /// _preferences and the bound properties stay unchanged.
    /// </summary>
    public void SaveProactiveHelp(bool enabled,bool popups)
    {
        var next=AnalysisRunner.Clone(_preferences); next.ProactiveHelpEnabled=enabled; next.ProactivePopupsEnabled=popups;
        _preferencesStore.Save(next); _preferences=next;
        OnPropertyChanged(nameof(ProactiveHelpEnabled)); OnPropertyChanged(nameof(ProactivePopupsEnabled));
    }
    public void SaveHelpComputeProfile(string profile)
    {
        // Only the exact, case-sensitive values "light" and "advanced" are accepted.
        if(profile is not("light" or "advanced")) throw new ArgumentException("Unknown help profile.");
        var next=AnalysisRunner.Clone(_preferences); next.HelpComputeProfile=profile; _preferencesStore.Save(next); _preferences=next; OnPropertyChanged(nameof(HelpComputeProfile));
    }
    /// <summary>
    /// Builds a detached description of the current state for help and review tools: the sample and
    /// settings as snapshots, the matching acquisitions, the cursor, results and the selected
    /// signal.
    /// </summary>
    public ScientificHelpContext CreateScientificHelpContext()
    {
        // Snapshot only the reproducible calculation instructions. Do not deep-clone
        // complete Core objects: AnalysisProject also contains derived records and
        // heavy result lists that would add unrelated mutable state to the diagnostic.
        var sample=ScientificHelpEngine.Snapshot(_project.Sample);sample.Peaks=Peaks.Select(ScientificHelpEngine.Snapshot).ToList();sample.References=References.Select(ScientificHelpEngine.Snapshot).ToList();
        var settings=ScientificHelpEngine.Snapshot(Settings);
        // Keeps experiments whose parent directory belongs to the same resin as the sample's
        // DataRoot; a path with no parent compares as an empty string.
        var acquisitions=Experiments.Where(e=>SameResin(Path.GetDirectoryName(e.Directory)??"",sample.DataRoot)).ToArray();
        // This is the same pdata/<process>/1r rule as in CreateRegionSnapshot, so HasSpectrum
        // means the loaded file belongs to one of these acquisitions.
        var matchesSpectrum=_spectrum is not null&&!string.IsNullOrWhiteSpace(_spectrum.SourcePath)&&acquisitions.Any(e=>e.Number==_spectrum.ExperimentNumber&&string.Equals(Path.GetFullPath(_spectrum.SourcePath),Path.GetFullPath(Path.Combine(e.Directory,"pdata",sample.ProcessNumber.ToString(CultureInfo.InvariantCulture),"1r")),StringComparison.OrdinalIgnoreCase));
        // Gives the result signal columns in column order, or an empty array when there are no
        // results.
        var distributions=(_results?.Distributions.Columns.Where(c=>c.StartsWith("Distribution_",StringComparison.Ordinal)).ToArray())??Array.Empty<string>();
        var reviews=_project.ScientificReviews.Select(r=>r.Snapshot()).ToArray();
        var convectionSummary=CurrentFlowSummary(sample,settings);
        return new()
        {
            ScientificReviews=reviews,
            ScientificReviewApplications=_project.ScientificReviewApplications.Select(a=>a with{}).ToArray(),
            ScientificOriginalContentHash=ScientificOriginalContentHash,
            ConvectionSummary=convectionSummary,
            ConvectionDetectionStates=CurrentPageIndex==4&&CurrentConvectionAudit is{} audit?audit.Diagnoses.Select(d=>d.Detection?.State??"historical").ToArray():[],
            Sample=sample,Settings=settings,Identity=$"{ProjectName} · {SampleName} · {sample.ExperimentExpression} · {Path.GetFileName(sample.DataRoot)}",
            CurrentPageIndex=CurrentPageIndex,Busy=IsBusy,HasSpectrum=matchesSpectrum,SpectrumExperiment=matchesSpectrum?_spectrum!.ExperimentNumber:null,
            CursorPpm=matchesSpectrum&&CursorIndex>0?CursorPpm:null,CursorIntensity=matchesSpectrum&&CursorIndex>0?CursorIntensity:null,
            Acquisitions=acquisitions,Results=_results,
            ResultIdentity=_resultProject is null?null:$"{_resultProject.Name} · {_resultProject.SampleName} · {_resultProject.Sample.ExperimentExpression} · {_resultRun?.StartedUtc:O}",
            ResultMatchesConfiguration=_resultProject is not null&&ScientificHelpEngine.ConfigurationKey(sample,settings)==ScientificHelpEngine.ConfigurationKey(_resultProject.Sample,_resultProject.Settings),
            SelectedResultIndex=Array.IndexOf(distributions,"Distribution_"+SelectedResultSignal)
        };
    }
    /// <summary>
    /// Validates the review and retains it by one of four branches, chosen in order: independent
    /// sample study, independent design simulation, the "spectral-mn-" kinds, and otherwise a joint
    /// reconstruction pilot. Each branch refuses duplicate Ids and stores a snapshot, never the
    /// caller's instance.
    /// </summary>
    public void RetainExperimentalScientificReview(ScientificReviewRecord review,string capturedContext,string capturedOriginalHash)
    {
        review.Validate();
        // Branch order decides the path: a review flagged as an independent study is handled here
        // even if its Kind would match a later branch.
        if(review.IsIndependentSampleStudy)
        {
            // This clean workbench intentionally has no sample or signal context.
            // Capture is instantaneous; retain only acquisition-source evidence and
            // never consult a screenshot, plugin, or retrospective output file.
            if(IsBusy||capturedContext!=ScientificContextFingerprint||review.IsAccepted||review.SourceScope!="acquisition"||review.OriginalContentHash is not null)
                throw new InvalidOperationException("Reopen the unchanged project before retaining an independent multi-acquisition study; no retrospective signal binding is allowed.");
            // Revisions are add-only; an existing Id is rejected rather than replaced.
            if(_project.ScientificReviews.Any(r=>r.Id==review.Id))throw new InvalidOperationException("This study revision is already retained; never overwrite revisions.");
            // Result snapshots are detached before the collection changes. The notification tells
            // bound views to refresh, and the dirty mark records the change for recovery.
            DetachScientificResultSnapshots();_project.ScientificReviews.Add(review.Snapshot());OnPropertyChanged(nameof(ScientificReviews));MarkRecoveryDirty();
            SetScientificStatusDetail("Comparación / cinética independiente conservada. Su dependencia residual requiere revisión; no identifica crecimiento ni modifica resultados aceptados.","Independent comparison / kinetics retained. Residual dependence requires review; it does not identify growth or change accepted results.");return;
        }
        if(review.IsIndependentDesignSimulation)
        {
            // An open proposal is a prospective, provider-free simulation. Its
            // payload has already been bounded by its validator; it deliberately
            // has no spectral source, instrument, or screenshot binding.
            if(IsBusy||capturedContext!=ScientificContextFingerprint||review.IsAccepted||review.SourceScope!="acquisition"||review.OriginalContentHash is not null)
                throw new InvalidOperationException("Reopen the unchanged project before retaining a standalone gradient simulation; no instrument execution or measured-result binding is allowed.");
            if(_project.ScientificReviews.Any(r=>r.Id==review.Id))throw new InvalidOperationException("This proposal simulation is already retained; never overwrite revisions.");
            DetachScientificResultSnapshots();_project.ScientificReviews.Add(review.Snapshot());OnPropertyChanged(nameof(ScientificReviews));MarkRecoveryDirty();
            SetScientificStatusDetail("Propuesta y simulación de gradientes conservadas por separado. No programan el instrumento ni modifican resultados de difusión.","Gradient proposal and simulation retained separately. They do not program the instrument or change diffusion results.");return;
        }
        // An ordinal prefix match, so only kinds starting with this exact, case-sensitive text
        // take this branch.
        if(review.Kind.StartsWith("spectral-mn-",StringComparison.Ordinal))
        {
            // Ignore any editable signal/result context at the instant of the
            // noninteractive result: a sample or experiment change immediately
            // after PASS/ASSURE cannot alter or suppress this retained study.
            if(IsBusy||capturedContext!=ScientificContextFingerprint||review.IsAccepted||review.SourceScope!="acquisition"||review.OriginalContentHash is not null)
                throw new InvalidOperationException("Reopen the unchanged project before retaining an independent spectral Mn study; no retrospective sample binding is allowed.");
            if(_project.ScientificReviews.Any(r=>r.Id==review.Id))throw new InvalidOperationException("This independent study is already retained; never overwrite revisions.");
            DetachScientificResultSnapshots();_project.ScientificReviews.Add(review.Snapshot());OnPropertyChanged(nameof(ScientificReviews));MarkRecoveryDirty();
            SetScientificStatusDetail("Estudio Mn espectral independiente EXPERIMENTAL conservado en el proyecto editable. No se vincula a la muestra ni altera resultados anteriores.","Independent EXPERIMENTAL spectral Mn study retained in the editable project. Not bound to the sample; previous results remain unchanged.");return;
        }
        // The joint pilot alone needs signal scope, an acquisition fingerprint equal to the
        // captured context, and two 64-character content hashes that match. Hashes that differ
        // only in letter case are accepted.
        if(IsBusy||capturedContext!=ScientificContextFingerprint||review.AcquisitionFingerprint!=capturedContext||review.Kind!="joint-reconstruction-pilot"||review.IsAccepted||review.SourceScope!="signal"||review.OriginalContentHash is not{Length:64}||capturedOriginalHash is not{Length:64}||!string.Equals(review.OriginalContentHash,capturedOriginalHash,StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The experimental review source or context cannot be verified. Reopen the source; previous results remain unchanged.");
        // A duplicate Id is rejected even after every source check passes.
        if(_project.ScientificReviews.Any(r=>r.Id==review.Id))throw new InvalidOperationException("This research revision is already retained. Previous revisions are never replaced.");
        DetachScientificResultSnapshots();_project.ScientificReviews.Add(review.Snapshot());OnPropertyChanged(nameof(ScientificReviews));MarkRecoveryDirty();
        SetScientificStatusDetail("Revisión conjunta EXPERIMENTAL conservada en el proyecto editable. No se acepta ni se aplica al mapa o a cálculos anteriores.","EXPERIMENTAL joint review retained in the editable project. Not accepted or applied to the map or previous calculations.");
    }
    /// <summary>
    /// Syncs the project collections first so that BatchSamples reflects current state. It logs an
    /// audit entry and refreshes the ramp context only when at least one decision changed.
    /// </summary>
    private async Task<int> ImportSummaryMembershipAsync(IEnumerable<string> folders,bool overwrite)
    {
        SyncProjectCollections();
        // The project's own sample goes first; Distinct removes a configuration object listed
        // twice.
        var changed=await ImportSummaryMembershipAsync(BatchSamples.Select(s=>s.Configuration).Prepend(_project.Sample).Distinct().ToArray(),folders,overwrite);
        if(changed>0)
        {
            AddAuditFeed("Summary membership",$"{changed} reporting decisions saved for subsequent calculations; independent signals remain calculated.");
            NotifyRampContext();
        }
        return changed;
    }
    /// <summary>
    /// Returns the total of changes reported by SummaryMembershipService.Apply across every folder
    /// and sample pair.
    /// </summary>
    private static async Task<int> ImportSummaryMembershipAsync(IReadOnlyList<SampleConfiguration> samples,IEnumerable<string> folders,bool overwrite)
    {
        var changed=0;
        // Folders that do not exist are skipped, and paths differing only in case are processed
        // once.
        foreach(var folder in folders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var original=ComponentRevisionService.OriginalDirectory(folder);
            var path=Path.Combine(original,"project_snapshot.resinatonce.json");
            // A folder with no project snapshot is skipped. Without overwrite, a folder with no
            // active component revision file is skipped as well.
            if(!File.Exists(path)||!overwrite&&!File.Exists(Path.Combine(original,"active_component_revision.json")))continue;
            // Folders are loaded one after another, and each loaded snapshot is applied to all
            // samples.
            var project=await new ProjectStore().LoadAsync(path);
            var results=ResultLoader.Load(original);
            foreach(var sample in samples)
                changed+=SummaryMembershipService.Apply(sample,project.Sample,results,results.OutputDirectory,overwrite);
        }
        return changed;
    }
    /// <summary>
    /// Uses each batch sample's last output directory. With no batch samples it uses only the
    /// newest run whose Status is "Completado". Existing decisions are not overwritten.
    /// </summary>
    private async Task RestoreSummaryMembershipAsync()=>await ImportSummaryMembershipAsync(BatchSamples.Select(s=>s.LastOutputDirectory).Concat(BatchSamples.Count==0?Runs.Where(r=>r.Status=="Completado").OrderByDescending(r=>r.StartedUtc).Take(1).Select(r=>r.OutputDirectory):[]).ToArray(),false);
    private static async Task<int> RestoreSummaryMembershipAsync(AnalysisProject project)
    {
        // Making the matching entry and project.Sample the same object lets Distinct below treat
        // them as one, so that configuration is updated only once.
        var own=project.Samples.FirstOrDefault(s=>SameResultAcquisition(s.Configuration,project.Sample));
        if(own is not null)own.Configuration=project.Sample;
        // Folders are chosen by the same rule as the instance overload, here from the loaded
        // project's samples and runs.
        var folders=project.Samples.Select(s=>s.LastOutputDirectory).Concat(project.Samples.Count==0?project.Runs.Where(r=>r.Status=="Completado").OrderByDescending(r=>r.StartedUtc).Take(1).Select(r=>r.OutputDirectory):[]).ToArray();
        return await ImportSummaryMembershipAsync(project.Samples.Select(s=>s.Configuration).Prepend(project.Sample).Distinct().ToArray(),folders,false);
    }
}
