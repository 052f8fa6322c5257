/*
 * Shows a hover card over a spectrum plot once the pointer rests on a data position, describing
 * candidate regions near the nearest peak and offering to choose that shift or review references.
 * Pointer moves restart a 450 ms dwell timer, and its tick calls ShowAtAsync, which awaits region
 * evidence from the session, rechecks that nothing changed meanwhile, builds the card content and
 * opens the popup. A shared request counter, bumped by Close and Leave, makes late async results
 * drop without showing. While the card is open, a 500 ms leave timer closes it unless the pointer
 * is on the card, and a one-second timer closes it once the session evidence is no longer current.
 */
using System.Linq;
using PelbeTor.App.Infrastructure;
using PelbeTor.App.Views;
using PelbeTor.Core;

namespace PelbeTor.App.Controls;

public sealed class SpectrumHoverController : IDisposable
{
    /// <summary>
    /// Spanish is used only when the language is exactly "es"; every other value gets English.
    /// </summary>
    static string L(string es, string en) => UiText.Language == "es" ? es : en;
    private readonly ScientificPlot _plot;
    private readonly DispatcherTimer _dwell = new() { Interval = TimeSpan.FromMilliseconds(450) };
    /// <summary>
    /// Grace period after leaving the plot or card, so the pointer can cross the gap into the card.
    /// </summary>
    private readonly DispatcherTimer _leave = new() { Interval = TimeSpan.FromMilliseconds(500) };

    private readonly DispatcherTimer _validate = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly SpectrumRegionSession _session;
    private readonly Window _owner;
    private readonly Action<double?> _choose;
    private readonly Action<double?> _references;
    private readonly Func<double,AssignmentEvidenceCard[]> _experimentalEvidence;
    private readonly Popup _popup;
    public SpectrumSuggestionCard Card { get; } = new();
    /// <summary>
    /// Anchor position of the pending or shown card, used for the jitter and toward-card checks.
    /// </summary>
    private Point _point;
    /// <summary>
    /// Shift shown on the card, snapped to the nearest peak, and the value passed to the choose and
    /// reference callbacks.
    /// </summary>
    private double _ppm;
    /// <summary>
    /// Generation counter: ShowAtAsync captures it before awaiting and gives up if Close or Leave
    /// changed it.
    /// </summary>
    private int _request;
    private bool _disposed;
    /// <summary>
    /// Evidence behind the open card; null when closed, so choose, reference and validation treat
    /// the card as stale.
    /// </summary>
    private SpectrumRegionEvidence? _evidence;
    public bool IsOpen => _popup.IsOpen;

    public SpectrumHoverController(ScientificPlot plot,SpectrumRegionSession session,Window owner,
        Action<double?> choose,Action<double?>? references=null,Func<double,AssignmentEvidenceCard[]>? experimentalEvidence=null)
    {
        _plot=plot;_session=session;_owner=owner;_choose=choose;_references=references;_experimentalEvidence=experimentalEvidence;
        // StaysOpen is true, so the events wired below decide when the card closes; Relative
        // placement makes the offsets plot coordinates.
        _popup=new Popup{PlacementTarget=plot,Placement=PlacementMode.Relative,AllowsTransparency=true,StaysOpen=true,Child=Card,PopupAnimation=PopupAnimation.Fade};
        plot.MouseMove+=Move;plot.MouseLeave+=Leave;plot.PreviewMouseDown+=MouseDown;plot.PreviewMouseWheel+=Wheel;
        plot.ViewChanged+=CloseEvent;plot.IsVisibleChanged+=VisibilityChanged;plot.Unloaded+=Unloaded;owner.PreviewKeyDown+=KeyDown;
        owner.Deactivated+=CloseEvent;owner.LocationChanged+=CloseEvent;owner.SizeChanged+=SizeChanged;session.Invalidated+=CloseEvent;Card.MouseEnter+=EnterCard;Card.MouseLeave+=Leave;Card.ChooseRequested+=Choose;Card.CloseRequested+=CloseEvent;Card.ReferenceRequested+=Reference;
        _dwell.Tick+=DwellTick; _leave.Tick+=LeaveTick; _validate.Tick+=ValidateTick;
    }

    private void Move(object? sender,MouseEventArgs e)
        => TrackPointer(e.GetPosition(_plot),e.LeftButton==MouseButtonState.Pressed || e.RightButton==MouseButtonState.Pressed);

    private void TrackPointer(Point point,bool buttonPressed)
    {
        if(buttonPressed){Close();return;}
        var movement=point-_point;
        // The card sits at +12,+14 from the anchor, so moves right 0–18 px and down 6–40 px head
        // toward it and are ignored; from (100,50) to (110,70) is (10,20) and keeps the card.
        if(IsOpen && movement.X is >=0 and <=18 && movement.Y is >=6 and <=40)return;
        // Off the data area an open card gets a fresh leave delay, while a pending dwell is
        // cancelled.
        if(!_plot.TryGetDataX(point,out _)){
            if(IsOpen){_leave.Stop();_leave.Start();}else _dwell.Stop();
            return;
        }
        _leave.Stop();
        // Jitter under 6 px keeps the open card or the running dwell.
        if((_point-point).Length<6 && (IsOpen || _dwell.IsEnabled))return;
        // Close also bumps the request counter, so any show still in flight for the old position
        // is discarded.
        Close(); _point=point; _dwell.Start();
    }

    private async void DwellTick(object? sender,EventArgs e)
    {
        // Shows only if the pointer is still over the plot when the delay ends.
        _dwell.Stop(); if(!_plot.IsMouseOver)return;
        await ShowAtAsync(_point);
    }

    public async Task ShowAtAsync(Point point)
    {
        Close();
        // Nothing is shown on a logarithmic x axis or where no data x exists.
        if(_disposed || !_plot.IsVisible || _plot.LogXAxis || !_plot.TryGetDataX(point,out var ppm))return;
        int request=++_request;
        try
        {
            SpectrumRegionEvidence? evidence=await _session.GetAsync(false);
            // Plot arrays are compared by reference, so replaced data rejects evidence computed
            // for the old arrays.
            if(_disposed || request!=_request || evidence is null || !_session.IsCurrent(evidence) || !_plot.IsVisible || _plot.XValues!=evidence.OriginalX || _plot.YValues!=evidence.OriginalY)return;
            RegionScan scan=evidence.Scan;
            var peak=SpectralAssignmentAdvice.NearestPeak(scan,ppm);
            // Falls back to the pointer shift when no nearest peak is found.
            _point=point; _ppm=peak?.ObservedPpm??ppm; _evidence=evidence;
            RegionMatch[] matches=SpectralAssignmentAdvice.Matches(scan,_ppm);
            AssistantCandidate[] assistantCandidates=SpectralAssignmentAdvice.Candidates(scan,UiText.Language,_ppm);
            // Window counts come from the match with the candidate's Id; First throws if none
            // exists, which the catch turns into Close.
            var items=assistantCandidates.Select(c=>new SpectrumHoverItem(c.Title,(c.State=="candidate"?L("Región compatible","Compatible region"):L("Señal débil: revisar","Weak signal: review"))+" · δ "+string.Join(" / ",c.ObservedPpm.Select(p=>p.ToString("0.####",UiText.Culture)))+" ppm · "+c.Source+L(" · ventanas detectadas "," · detected windows ")+matches.First(m=>m.Region.Id==c.Id).CompanionWindows+"/"+matches.First(m=>m.Region.Id==c.Id).TotalWindows,c.Id)).ToArray();
            string limit=matches.Length==0?L("Sin candidata documentada compatible aquí. No demuestra ausencia: abra el selector para revisar el catálogo.","No compatible documented candidate here. Not proof of absence: browse the catalogue to review."):L("Coincidencia de región, no identidad. Revise las otras señales y la fuente.","Region match, not identity. Review companion signals and source.");
            // More distinct region groups than listed candidates means the selector holds
            // alternatives not shown here.
            if(matches.Select(m=>m.Region.Group).Distinct().Count()>assistantCandidates.Length)limit+=L($" Hay más alternativas en el selector ({matches.Length} ventanas).",$" More alternatives in the selector ({matches.Length} windows).");if(matches.Any(m=>m.Warnings.Contains("nonexclusive_region")))limit+=L(" Región no exclusiva / posible solapamiento."," Non-exclusive region / possible overlap.");
            var reference=evidence.References;
            // References apply only to proton spectra with a declared solvent; tolerance is
            // max(0.04, width), so a 0.02 ppm width gives ±0.04 and a 0.1 width gives ±0.1.
            var referenceCandidates=reference is{IsProton:true,Solvent:{Length:>0}}
                ? reference.Candidates
                    .Where(c=>c.SolventMatches && Math.Abs(c.Ppm-_ppm)<=Math.Max(0.04,c.WidthPpm))
                    .ToArray()
                : [];
            if(referenceCandidates.Length>0){
                // At most two reference lines are appended, without an Id.
                items=items.Concat(referenceCandidates.Take(2).Select(c=>new SpectrumHoverItem(c.Name,L("Posible referencia/disolvente · sin confirmar","Possible standard/solvent · unconfirmed")+" · δ "+c.PpmDisplay+" ppm"))).ToArray();
                limit+=L(" Las posibles referencias se revisan aparte; no sustituyen las candidatas de la muestra."," Possible standards are reviewed separately; they do not replace sample candidates.");
            }
            // A scan error replaces the whole note unless reference matches were found.
            if(scan.Error!=null && referenceCandidates.Length==0)limit=L("No se puede comparar este espectro: ","Cannot compare this spectrum: ")+scan.Error;
            var experimentalEvidence=_experimentalEvidence?.Invoke(_ppm);
            if(experimentalEvidence is{Length:>0})limit+="\n\n"+ScientificEvidenceIntegration.Describe(experimentalEvidence,UiText.Language);
            Card.DataContext=new SpectrumHoverContent(
                "Beatrix · δ "+_ppm.ToString("0.####",UiText.Culture)+" ppm",
                scan.Identity+"\n"+scan.Nucleus+" · "+(evidence.References?.DeclaredSolvent??scan.Solvent)+" · exp. "+scan.Experiment,
                items,limit,referenceCandidates.Length>0&&_references!=null);
            _popup.HorizontalOffset=point.X+12; _popup.VerticalOffset=point.Y+14; _popup.IsOpen=true; _validate.Start();
        }
        catch(Exception){Close();}
    }

    /// <summary>
    /// Validity and shift are read before Close, which clears _evidence; the callback runs only for
    /// evidence still current.
    /// </summary>
    private void Choose(object? sender,EventArgs e)
    {
        bool valid=_evidence!=null&&_session.IsCurrent(_evidence); double value=_ppm;Close();if(valid)_choose(value);
    }

    private void Reference(object? sender,EventArgs e)
    {bool valid=_evidence!=null&&_session.IsCurrent(_evidence);double value=_ppm;Close();if(valid)_references?.Invoke(value);}

    private void EnterCard(object? sender,MouseEventArgs e){_leave.Stop();_dwell.Stop();}

    private void Leave(object? sender,MouseEventArgs e)
    {
        // Bumping the request drops a show still awaiting evidence.
        _dwell.Stop(); _request++; _leave.Stop(); _leave.Start();
    }
    private void LeaveTick(object? sender,EventArgs e)
    {
        _leave.Stop();
        // Stays open while the pointer is on the card.
        if(!Card.IsMouseOver)Close();
    }
    private void ValidateTick(object? sender,EventArgs e){if(_evidence==null || !_session.IsCurrent(_evidence))Close();}
    private void MouseDown(object? sender,MouseButtonEventArgs e)=>Close();
    private void Wheel(object? sender,MouseWheelEventArgs e)=>Close();
    private void KeyDown(object sender,KeyEventArgs e){if(e.Key==Key.Escape)Close();}
    private void VisibilityChanged(object? sender,DependencyPropertyChangedEventArgs e){if(!_plot.IsVisible)Close();}
    private void Unloaded(object sender,RoutedEventArgs e)=>Close();
    private void SizeChanged(object sender,SizeChangedEventArgs e)=>Close();
    private void CloseEvent(object? sender,EventArgs e)=>Close();
    public void Close()
    {_request++;_dwell.Stop();_leave.Stop();_validate.Stop();_popup.IsOpen=false;_evidence=null;}
    public void Dispose()
    {
        // Closes before detaching so no timer tick or pending show acts after disposal; clearing
        // the popup child releases the card.
        if(_disposed)return;_disposed=true;Close();
        _plot.MouseMove-=Move;_plot.MouseLeave-=Leave;_plot.PreviewMouseDown-=MouseDown;_plot.PreviewMouseWheel-=Wheel;
        _plot.ViewChanged-=CloseEvent;_plot.IsVisibleChanged-=VisibilityChanged;_plot.Unloaded-=Unloaded;_owner.PreviewKeyDown-=KeyDown;
        _owner.Deactivated-=CloseEvent;_owner.LocationChanged-=CloseEvent;_owner.SizeChanged-=SizeChanged;_session.Invalidated-=CloseEvent;
        Card.MouseEnter-=EnterCard;Card.MouseLeave-=Leave;Card.ChooseRequested-=Choose;Card.CloseRequested-=CloseEvent;Card.ReferenceRequested-=Reference;
        _dwell.Tick-=DwellTick;_leave.Tick-=LeaveTick;_validate.Tick-=ValidateTick;_popup.Child=null;
    }
}
