/*
 * Handles the main window's commands: it reads a Bruker experiment series and previews one
 * spectrum, lets the user pick resin signals and internal references from a cursor on that
 * spectrum, turns analysis results into tables and chart arrays, and saves or opens projects and
 * reports. The async loaders copy the project settings before each await. When they resume, they
 * drop their result if any of those settings changed in the meantime. The spectrum preview also
 * compares a request counter, so only the newest call updates state. Peaks and references depend
 * on a one-based cursor set through SetSpectrumCursor, with 0 meaning no cursor. Results flow from
 * LoadResultViews into the signal list, and from the selected signal into RefreshResultCharts.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Win32;
using PelbeTor.App.Controls;
using PelbeTor.App.Infrastructure;
using PelbeTor.App.Services;
using PelbeTor.App.Views;
using PelbeTor.Core;
using ResinDrareDex.LocalAI;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public DataView AlphaSearchView { get => _alphaSearchView; private set => SetProperty(ref _alphaSearchView, value); }
    public DataView SampleSummaryView { get => _sampleSummaryView; private set => SetProperty(ref _sampleSummaryView, value); }
    /// <summary>
    /// The charts are rebuilt and ResultsUpdated is raised only when the value actually changes,
    /// because SetProperty returns false for an equal value.
    /// </summary>
    public string SelectedResultSignal
    {
        get => _selectedResultSignal;
        set
        {
            if (SetProperty(ref _selectedResultSignal, value))
            {
                RefreshResultCharts();
                ResultsUpdated?.Invoke(this, EventArgs.Empty);
            }
        }
    }
    /// <summary>
    /// Uses the same column test as RefreshResultCharts, so the title always matches the X data: b
    /// values when the attenuation table has B_s_mm2, otherwise squared gradients.
    /// </summary>
    public string AttenuationXAxisTitle =>
        _results?.Attenuations.Columns.Contains("B_s_mm2") == true
            ? "b (s/mm²)"
            : UiText.T("G² (u.a.)");
    /// <summary>
    /// Gives the batch report's folder when a batch report path is set, otherwise the single run's
    /// output folder, or an empty string when there are no results. OpenOutput ignores the empty
    /// string because Directory.Exists fails for it.
    /// </summary>
    public string CurrentResultsDirectory =>
        _batchReportPath == null ? _results?.OutputDirectory ?? "" : Path.GetDirectoryName(_batchReportPath)!;

    // ── Navigation ────────────────────────────────────────────────────────────
    public void Navigate(int pageIndex)
    {
        // Out-of-range indices land on the nearest page: 9 becomes 6 and -1 becomes 0.
        CurrentPageIndex = Math.Clamp(pageIndex, 0, 6);
    }

    // ── Experiment selection ─────────────────────────────────────────────────
    public void SetSpectrumCursor(int zeroBasedIndex, double ppm, double intensity)
    {
        // The cursor index is stored one-based so that 0 can mean "no cursor", which EnsureCursor
        // rejects. A click on zero-based point 0 becomes CursorIndex 1.
        CursorIndex = zeroBasedIndex + 1;
        CursorPpm = ppm;
        CursorIntensity = intensity;
        OnPropertyChanged(nameof(CursorLabel));
    }

    public async Task LoadSelectedExperimentAsync()
    {
        if (SelectedExperiment is null) return;
        // Every call increments the counter. The checks below compare against it, so an older,
        // slower load cannot overwrite the spectrum, show an error or clear IsBusy after a newer
        // preview has started.
        long request=++_previewRequest;
        try
        {
            IsBusy = true;
            StatusText = "Leyendo espectro";
            var selected = SelectedExperiment;
            var config=_project.Sample;var root = config.DataRoot; var process = config.ProcessNumber;
            string expression=config.ExperimentExpression;
            // A spectrum outside the visible ramp expression throws here. The catch below reports
            // it, so nothing is cleared or loaded.
            if(!PelbeTor.Core.ExperimentExpression.Parse(config.ExperimentExpression).Contains(selected.Number))throw new InvalidOperationException("El espectro no pertenece a la rampa visible. Seleccione primero la rampa en la barra superior.");
            // The old spectrum is cleared before the background read, so it never appears as the
            // current experiment while loading.
            ClearSpectrum();
            var loaded = await Task.Run(() => _spectrumService.Load(root, selected.Number, process));
            // After the await, the loaded data is discarded if a newer preview started, the
            // project sample object was replaced, the selection moved, or the data root, process
            // number or expression was edited.
            if(request!=_previewRequest||config!=_project.Sample||selected!=SelectedExperiment||root!=config.DataRoot||process!=config.ProcessNumber||expression!=config.ExperimentExpression)return;
            _spectrum = loaded;
            _project.Sample.PreviewExperiment = selected.Number;
            OnPropertyChanged(nameof(SpectrumPpm));
            OnPropertyChanged(nameof(SpectrumIntensity));
            // Cursor indices from the previous spectrum do not apply to the new point array, so
            // the cursor resets to "none".
            CursorIndex = 0;
            OnPropertyChanged(nameof(CursorLabel));
            SpectrumUpdated?.Invoke(this, EventArgs.Empty);
            StatusText = "Espectro preparado";
            StatusDetail = UiText.F($"{RampIdentity} · espectro {selected.Number}: {_spectrum.Ppm.Length:N0} puntos.");
            AddAuditFeed("Espectro", $"Cargado experimento {selected.Number} en modo lectura.");
        }
        catch (Exception exception) { if(request==_previewRequest)ShowError("No se pudo cargar el espectro", exception); }
        finally{if(request==_previewRequest)IsBusy=false;}
    }

    private void BrowseData()
    {
        var dialog=new OpenFolderDialog{Title=UiText.T("Seleccione la carpeta raíz del experimento Bruker"),Multiselect=false};
        // The dialog only starts in the current data root when that folder still exists.
        if(Directory.Exists(DataRoot))dialog.InitialDirectory=DataRoot;
        if(dialog.ShowDialog()==true)ImportFolderAsync(dialog.FolderName);
    }

    private async Task DiscoverExperimentsAsync()
    {
        try
        {
            IsBusy = true;
            StatusText = "Inspeccionando serie Bruker";
            // These values are captured so the check after the background discovery can detect
            // edits made while it ran.
            var config=_project.Sample;var root = DataRoot; var process = ProcessNumber;
            string expression=ExperimentExpression;
            var profiles=DetectionProfiles();
            var discovered = await Task.Run(()=>_spectrumService.Discover(root, process, profiles));
            // A stale discovery returns without touching the lists. The finally block still clears
            // IsBusy.
            if(config!=_project.Sample||root!=DataRoot||process!=ProcessNumber||expression!=ExperimentExpression)return;
            // Coverage is computed from everything discovered, before the list is narrowed to the
            // ramp expression.
            UpdateRampAcquisitionCoverage(config,discovered);
            ClearSpectrum();
            Experiments.Clear();
            var selectedNumbers=PelbeTor.Core.ExperimentExpression.Parse(ExperimentExpression);
            // Only experiments inside the ramp expression that also have a processed spectrum are
            // listed.
            foreach (var item in discovered.Where(e=>selectedNumbers.Contains(e.Number)&&e.HasProcessedSpectrum)) Experiments.Add(item);
            RampDetector.Describe(_project.Sample,discovered);
            NotifyRampContext();
            // The previously previewed experiment is kept if it is still listed. Otherwise the one
            // with the smallest absolute gradient percent is chosen, and a missing gradient counts
            // as infinity. For example, gradients 5, -2 and none give -2.
            var preferred = Experiments.FirstOrDefault(item => item.Number == _project.Sample.PreviewExperiment && item.HasProcessedSpectrum)
                ?? Experiments.OrderBy(item => Math.Abs(item.GradientPercent ?? double.PositiveInfinity)).FirstOrDefault();
            SelectedExperiment = preferred;
            StatusText = "Serie Bruker reconocida";
            StatusDetail = UiText.F($"{Experiments.Count} experimentos encontrados; {Experiments.Count(item => item.HasProcessedSpectrum)} con espectro 1r.");
            AddAuditFeed("Importación", StatusDetail);
            // The preview load runs under its own request counter and busy handling, after the
            // list and ramp context are in place.
            if (SelectedExperiment is not null) await LoadSelectedExperimentAsync();
        }
        catch (Exception exception) { ShowError("No se pudo inspeccionar la serie Bruker", exception); }
        finally { IsBusy = false; }
    }

    // ── Peak / reference selection ───────────────────────────────────────────
    private void AddPeak()
    {
        // The cursor is snapped to the local maximum before any duplicate check, so the checks
        // compare the snapped point and not the raw click.
        if (!EnsureCursor()) return;
        SnapCursor();
        // One spectrum point cannot be both an internal reference and a resin signal.
        if (References.Any(item=>item.SpectrumIndex==CursorIndex))
        {
            StatusDetail="Ese máximo ya es una referencia interna. Elija una señal de resina distinta.";
            return;
        }
        // Labels must be unique per ramp, compared after trimming and ignoring case, so "pico 1"
        // clashes with "Pico 1".
        if (Peaks.Any(item=>string.Equals(item.Label,NewPeakLabel.Trim(),StringComparison.OrdinalIgnoreCase)))
        {
            StatusDetail="La etiqueta ya existe en esta rampa. Cambie el nombre o quite la señal anterior.";
            return;
        }
        if (Peaks.Any(item => item.SpectrumIndex == CursorIndex))
        {
            MessageBox.Show(UiText.T("Ese punto ya está seleccionado como señal."), "ResinDrareDex", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var peak = new PeakSelection
        {
            Label = string.IsNullOrWhiteSpace(NewPeakLabel) ? UiText.F($"Pico {Peaks.Count + 1}") : NewPeakLabel.Trim(),
            SpectrumIndex = CursorIndex,
            Ppm = CursorPpm
        };
        Peaks.Add(peak);
        SelectedPeak = peak;
        // The next default label is prepared right away, so repeated clicks produce distinct
        // names.
        NewPeakLabel = UiText.F($"Pico {Peaks.Count + 1}");
        SpectrumUpdated?.Invoke(this, EventArgs.Empty);
        AddAuditFeed("Selección", $"Señal {peak.Label}: {peak.Ppm:F4} ppm, punto {peak.SpectrumIndex}.");
    }

    private void RemovePeak()
    {
        if (SelectedPeak is null) return;
        Peaks.Remove(SelectedPeak);
        SelectedPeak = null;
        // The removal is written back to the project collections before the ramp context and the
        // plot are refreshed.
        SyncProjectCollections();
        NotifyRampContext();
        SpectrumUpdated?.Invoke(this, EventArgs.Empty);
    }

    private void AddReference()
    {
        // A recorded decision to work without an internal standard blocks local references until
        // it is withdrawn.
        if(_project.Sample.NoInternalReferenceDecision!=null)
        {
            StatusDetail=ReferenceText.Pick("Retire primero la decisión sin patrón de esta rampa antes de añadir una referencia local.","First remove this ramp's no-standard decision before adding a local reference.");
            return;
        }
        if (!EnsureCursor()) return;
        SnapCursor();
        // Zero, negative, NaN and infinite radii are all rejected here, before any dialog opens.
        if(NewReferenceRadius<=0||!double.IsFinite(NewReferenceRadius))
        {
            MessageBox.Show(UiText.T("El radio hidrodinámico de la referencia debe ser positivo."),"ResinDrareDex",MessageBoxButton.OK,MessageBoxImage.Warning);
            return;
        }
        if (Peaks.Any(item=>item.SpectrumIndex==CursorIndex))
        {
            StatusDetail="Ese máximo es una señal de resina. Haga clic en el pico de la referencia interna.";
            return;
        }
        if (References.Any(item=>string.Equals(item.Label,NewReferenceLabel.Trim(),StringComparison.OrdinalIgnoreCase)))
        {
            StatusDetail="La referencia ya existe en esta rampa. Quítela antes de sustituirla.";
            return;
        }
        if (References.Any(item => item.SpectrumIndex == CursorIndex))
        {
            MessageBox.Show(UiText.T("Ese punto ya está seleccionado como referencia."), "ResinDrareDex", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The first reference on a ramp becomes primary even if the user did not ask for it, so a
        // primary exists once any reference exists.
        var reference=new ReferenceSelection{Label=string.IsNullOrWhiteSpace(NewReferenceLabel)?"Referencia":NewReferenceLabel.Trim(),SpectrumIndex=CursorIndex,Ppm=CursorPpm,KnownRadiusAngstrom=NewReferenceRadius,IsPrimary=NewReferencePrimary||References.Count==0};
        // The project collections are synced first so that the evidence window works on the
        // sample's current selections.
        SyncProjectCollections();
        var evidence=new ReferenceEvidenceWindow(_project.Sample,reference,Settings){Owner=Application.Current.MainWindow};
        // If the evidence dialog is cancelled, the reference is not added, and the project
        // collections synced above are all that changed.
        if(evidence.ShowDialog()!=true)return;
        reference.Extraction=evidence.Extraction;
        reference.Review=evidence.Review;
        reference.Review.Validate(_project.Sample,reference,captured:true);
        // Every other reference is demoted, so at most one stays primary.
        if(reference.IsPrimary)foreach(var item in References)item.IsPrimary=false;
        References.Add(reference);
        SelectedReference=reference;
        NotifyExplicitReferenceResolved(reference);
        SpectrumUpdated?.Invoke(this, EventArgs.Empty);
        AddAuditFeed("Referencia",$"{reference.Label}: Rh={reference.KnownRadiusAngstrom:F3} Å, {reference.Ppm:F4} ppm.");
    }

    private void RemoveReference()
    {
        if (SelectedReference is null) return;
        var wasPrimary=SelectedReference.IsPrimary;
        References.Remove(SelectedReference);
        // When the primary is removed, the first remaining reference is promoted, so the rule of
        // one primary per non-empty list still holds.
        if(wasPrimary&&References.Count>0)References[0].IsPrimary=true;
        SelectedReference = null;
        SyncProjectCollections();
        NotifyRampContext();
        SpectrumUpdated?.Invoke(this, EventArgs.Empty);
    }

    private void MakePrimary()
    {
        if (SelectedReference is null) return;
        // Flags are set by object identity, so exactly the selected instance becomes primary, even
        // if labels are equal.
        foreach (var item in References) item.IsPrimary = ReferenceEquals(item, SelectedReference);
        NewReferencePrimary = false;
        // The flags were changed on the existing items, so a References change is raised to
        // refresh the bindings that show them.
        OnPropertyChanged(nameof(References));
        AddAuditFeed("Referencia", SelectedReference.Label + " definida como patrón primario.");
    }

    private bool EnsureCursor()
    {
        // A spectrum must be loaded and the one-based cursor must be set (greater than 0).
        if (_spectrum is not null && CursorIndex > 0) return true;
        MessageBox.Show(UiText.T("Haga clic primero sobre un pico del espectro."), "ResinDrareDex", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private void SnapCursor()
    {
        if (_spectrum is null) return;
        // The maximum is searched within PeakSearchRadiusPpm of the cursor's ppm. The zero-based
        // index it returns is passed to SetSpectrumCursor, which makes it one-based again.
        var nearest = PeakFinder.FindMaximum(_spectrum.Ppm, _spectrum.Intensity, CursorPpm,PeakSearchRadiusPpm);
        SetSpectrumCursor(nearest, _spectrum.Ppm[nearest], _spectrum.Intensity[nearest]);
    }

    private Task RunAnalysisAsync()=>ExecuteAnalysesAsync(false);

    // ── Results and reports ──────────────────────────────────────────────────
    private void LoadResultViews()
    {
        if (_results is null) return;
        OnPropertyChanged(nameof(ResultIdentity));
        PeakResultsView = ToDataView(_results.Summary);
        InversionDiagnosticsView = ToDataView(_results.InversionDiagnostics);
        AlphaSearchView = ToDataView(_results.AlphaSearch);
        SampleSummaryView = ToDataView(_results.SampleSummary, _resultProject?.SampleName);
        if (_resultProject is not null && _resultRun is not null)
        {
            // If the displayed batch does not contain this run, all batch state is dropped and the
            // report entries shrink to this single run.
            if (_displayedBatch?.Entries.Any(entry=>entry.Run.RunId==_resultRun.RunId)!=true)
            {
                _displayedBatch=null;
                _batchReportPath=null; BatchResultsView=null;
                ClearBatchResultNavigation();
                _reportEntries = [new(_resultProject, _resultRun, _results)];
                OpenBatchReportCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(BatchReportPath));
            }
            ResinResultsView = ToResinSummaryView(_reportEntries);
            NotifyReportContext();
            // The per-resin summary path points into the run's own folder only when no batch is
            // shown.
            if(_displayedBatch is null)_resinSummaryReportPath=Path.Combine(_results.OutputDirectory,"Resumen_ResinDrareDex_resinas.docx");
            OpenResinSummaryCommand.RaiseCanExecuteChanged();
            RestoreDisplayedRunSelection();
        }
        var previous = SelectedResultSignal;
        ResultSignals.Clear();
        // Signal names are the Signal_ columns without the prefix, so "Signal_A" becomes "A".
        foreach (var name in _results.Attenuations.Columns.Where(name => name.StartsWith("Signal_", StringComparison.OrdinalIgnoreCase)))
            ResultSignals.Add(name["Signal_".Length..]);
        // The previous signal is kept when it still exists, otherwise the first one is selected.
        // If the value does not change, the setter does not redraw, which is why the charts are
        // refreshed explicitly on the next line.
        SelectedResultSignal = ResultSignals.Contains(previous ?? "") ? previous : ResultSignals.FirstOrDefault();
        RefreshResultCharts();
    }

    private void RefreshResultCharts()
    {
        // With no results or no signal, every chart series is emptied and all bound names are
        // notified, so no stale curves remain.
        if (_results is null || string.IsNullOrWhiteSpace(SelectedResultSignal))
        {
            AttenuationX = Array.Empty<double>();
            AttenuationY = Array.Empty<double>();
            AttenuationFitY = Array.Empty<double>();
            AttenuationOverlaySeries = Array.Empty<PlotCurve>();
            DiffusionX = Array.Empty<double>();
            MolecularWeightX = Array.Empty<double>();
            DistributionY = Array.Empty<double>();
            ResultDistributionContext="";
            ResultSupportReview="";
            foreach(string name in new[]{nameof(AttenuationX),nameof(AttenuationXAxisTitle),nameof(AttenuationY),nameof(AttenuationFitY),nameof(AttenuationOverlaySeries),nameof(DiffusionX),nameof(MolecularWeightX),nameof(DistributionY),nameof(ResultDistributionContext),nameof(ResultSupportReview)})OnPropertyChanged(name);
            return;
        }
        var signal = SelectedResultSignal;
        // The X column follows the same choice as AttenuationXAxisTitle.
        AttenuationX = _results.Attenuations.GetNumericColumn(_results.Attenuations.Columns.Contains("B_s_mm2")?"B_s_mm2":"GradientSquared");
        AttenuationY = _results.Attenuations.GetNumericColumn("Signal_" + signal);
        AttenuationFitY = _results.Attenuations.GetNumericColumn("Fit_" + signal);
        AttenuationOverlaySeries = [];
        // When calibration reports a convection state, the fit is split into a new segment
        // wherever X decreases. For X = 1,2,3,1,2 this gives two curves, rows 0–2 and 3–4. The fit
        // is then shown only as these orange overlays.
        if(_results.Calibration.Columns.Contains("ConvectionState"))
        {
            var overlaySeries=new List<PlotCurve>();
            int first=0;
            // The loop runs up to Length inclusive so that the final segment is closed too.
            for(int row=1;row<=AttenuationX.Length;row++)
                if(row==AttenuationX.Length||AttenuationX[row]<AttenuationX[row-1])
                {
                    overlaySeries.Add(new(AttenuationX[first..row],AttenuationFitY[first..row],System.Windows.Media.Brushes.DarkOrange));
                    first=row;
                }
            AttenuationOverlaySeries=overlaySeries;
            AttenuationFitY=Array.Empty<double>();
        }
        OnPropertyChanged(nameof(AttenuationOverlaySeries));
        DiffusionX = _results.Distributions.GetNumericColumn("ObservedDiffusion_1e9m2s");
        MolecularWeightX = _results.Distributions.GetNumericColumn("MolecularWeightDa");
        // The position of this signal's Distribution_ column among all Distribution_ columns is
        // used as its summary row. With columns Distribution_A and Distribution_B, signal B maps
        // to row 1. A missing column gives -1, and so no row.
        var distributionNumber=Array.IndexOf(_results.Distributions.Columns.Where(column=>column.StartsWith("Distribution_",StringComparison.Ordinal)).ToArray(),"Distribution_"+signal);
        var distributionRow=distributionNumber>=0?_results.Summary.Rows.ElementAtOrDefault(distributionNumber):null;
        // A selected component number above zero switches to that component's assigned
        // distribution. For signal A, component 2 reads "Assigned_A_C2", and an absent column
        // throws InvalidDataException.
        if(int.TryParse(distributionRow?.GetValueOrDefault("SelectedComponentNumber"),out int selectedComponent)&&selectedComponent>0)
        {
            string componentColumn="Assigned_"+signal+"_C"+selectedComponent;
            if(!_results.ComponentDistributions.Columns.Contains(componentColumn))throw new InvalidDataException("Selected component distribution is missing: "+componentColumn);
            DistributionY=_results.ComponentDistributions.GetNumericColumn(componentColumn);
            ResultDistributionContext=UiText.F($"Distribución utilizada: C{selectedComponent}. La atenuación corresponde a la señal completa.");
        }
        else
        {
            DistributionY=_results.Distributions.GetNumericColumn("Distribution_" + signal);
            ResultDistributionContext=UiText.T("Distribución global: sin componente seleccionada.");
        }
        if(distributionRow!=null&&!ResinSummary.IsIncluded(distributionRow))
            ResultDistributionContext+=" "+UiText.T("Señal independiente, fuera del resumen de la resina.");
        // For a signal role that cannot contribute to the resin, the molecular-weight axis is
        // emptied, so the distribution is only plotted against diffusion.
        if(distributionRow!=null&&!ResinScope.CanContribute(distributionRow.GetValueOrDefault("ResinSignalRole")))
        {
            MolecularWeightX=Array.Empty<double>();
            ResultDistributionContext+=UiText.Language=="es"?" Papel no resínico: no se aplica la escala de masas de polímero.":" Non-resin role: polymer mass scale not applied.";
        }
        OnPropertyChanged(nameof(AttenuationX)); OnPropertyChanged(nameof(AttenuationXAxisTitle)); OnPropertyChanged(nameof(AttenuationY)); OnPropertyChanged(nameof(AttenuationFitY));
        OnPropertyChanged(nameof(DiffusionX)); OnPropertyChanged(nameof(MolecularWeightX)); OnPropertyChanged(nameof(DistributionY));
        // This note is appended in every non-empty case, after any inclusion and role remarks.
        ResultDistributionContext+=UiText.Language=="es"?" Amplitud: señal por bin, no densidad de probabilidad.":" Amplitude: signal per bin, not probability density.";
        RefreshDistributionSupportReview();
        OnPropertyChanged(nameof(ResultDistributionContext));
    }

    private async Task GenerateReportAsync()
    {
        // The report is opened through the shell only when saving returned a path. Cancellation is
        // reported as a status and not as an error.
        try { var path = await SaveCurrentReportAsync(); if (path is not null) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (OperationCanceledException)
        {
            StatusText=UiText.Language=="es"?"Informe cancelado; resultados conservados":"Report cancelled; results retained";
        }
        catch (Exception exception) { ShowError("No se pudo actualizar el informe", exception); }
    }

    private void OpenOutput()
    {
        var directory = CurrentResultsDirectory;
        // A missing or empty results folder is silently ignored.
        if (!Directory.Exists(directory)) return;
        Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
    }

    private async Task<bool> SaveProjectAsync()
    {
        var path = _project.ProjectFilePath;
        // Without a stored file path, the user picks one. Cancelling returns false and nothing is
        // saved.
        if(string.IsNullOrWhiteSpace(path))
        {
            var dialog = new SaveFileDialog
            {
                Title=UiText.T("Guardar proyecto ResinDrareDex"),
                Filter=UiText.T("Proyecto ResinDrareDex (*.resinatonce.json)")+"|*.resinatonce.json|JSON (*.json)|*.json",
                FileName = SafeName(ProjectName) + ".resinatonce.json"
            };
            if(dialog.ShowDialog()!=true)return false;
            path=dialog.FileName;
        }
        IsBusy = true;
        try
        {
            // Collections are synced before writing so that the file holds the current peaks and
            // references. A failure propagates to the caller after the finally block resets
            // IsBusy.
            SyncProjectCollections(); await _projectStore.SaveAsync(_project, path);MarkRecoverySaved();OnPropertyChanged(nameof(ProjectFileLabel));
            AddAuditFeed("Proyecto", "Guardado en " + path);
            // True is returned only after the audit event is appended. An audit failure therefore
            // surfaces as an exception even though the file was already written.
            await _traceability.AppendAuditAsync(GetProjectAuditPath(), new AuditEvent { ProjectId = _project.ProjectId, Action = "project.saved", Detail = path });return true;
        }
        finally { IsBusy = false; }
    }

    private async Task OpenProjectAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title=UiText.T("Abrir proyecto ResinDrareDex"),
            Filter = UiText.T("Proyectos ResinDrareDex / PelbeTor (*.json)") + "|*.json"
        };
        if (dialog.ShowDialog() != true) return;
        // Any failure while opening the chosen file is shown to the user instead of propagating.
        try { await OpenProjectFileAsync(dialog.FileName); }
        catch (Exception exception) { ShowError("No se pudo abrir el proyecto", exception); }
    }
}
