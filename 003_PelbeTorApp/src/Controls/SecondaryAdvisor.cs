/*
 * Runs a per-window advice panel and popup. Each timer tick calls Refresh, which reads a snapshot
 * and decides whether to show its summary. It may also open a popup, whose source line can later
 * be replaced by documents ranked asynchronously. The shared state is _key for the current
 * snapshot, the _changed and _interaction timestamps that hold off automatic display, _seen and
 * _dismissed to stop popups from repeating, and _inference for the running ranking. Window input
 * postpones refresh, deactivation closes the popup and closing the window disposes the advisor.
 */
namespace PelbeTor.App.Controls;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PelbeTor.Core;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

public sealed partial class SecondaryAdvisor : IDisposable
{
    /// <summary>
    /// The advisor for a window is looked up through this attached property; Dispose clears it.
    /// </summary>
    private static readonly DependencyProperty InstanceProperty = DependencyProperty.RegisterAttached("Instance", typeof(SecondaryAdvisor), typeof(SecondaryAdvisor));
    private readonly Window _window; private readonly Func<SecondaryAdviceSnapshot> _snapshot; private readonly Func<bool> _enabled, _popups, _active; private readonly Func<DateTimeOffset> _now; private readonly Action<Window, Func<SecondaryAdviceSnapshot>> _explain;
    private readonly DispatcherTimer _timer; private readonly Expander _expand; private readonly TextBlock _heading, _summary, _identity; private readonly Button _explainButton, _hide, _pause, _show; private readonly Border _toast; private readonly TextBlock _toastTitle, _toastSummary, _next, _source; private readonly Button _toastExplain, _toastDismiss; private readonly Func<SecondaryAdviceSnapshot, CancellationToken, Task<AssistantDocument[]>>? _rank; private readonly HashSet<string> _seen; private CancellationTokenSource? _inference; private DateTimeOffset _lastPopup, _opened; private string? _key, _dismissed; private DateTimeOffset _changed, _interaction, _paused;
    public bool Disposed { get; private set; }
    public string? DisplayedKey { get; private set; }
    public string DisplayedSummary => _summary.Text;
    public bool IsExpanded => _expand.IsExpanded;
    public bool IsPopupVisible => _toast.Visibility == Visibility.Visible;
    public string PopupRecommendation => _next.Text;
    public string PopupSource => _source.Text;
    public static SecondaryAdvisor? For(Window window) => (SecondaryAdvisor?)window.GetValue(InstanceProperty);
    /// <summary>
    /// Picks the Spanish text only when the UI language is exactly "es", otherwise the English one.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;

    /// <summary>
    /// Attaches on Loaded, not at once. It skips windows that already have an advisor and walks up
    /// the Owner chain to the first MainWindow.
    /// </summary>
    public static void Register(Window window, Func<SecondaryAdviceSnapshot> snapshot) => window.Loaded += (_, _) =>
    {
        if (For(window) != null) return;
        for (var p = window.Owner; p != null; p = p.Owner) if (p is MainWindow m) { m.AttachSecondaryBeatrix(window, snapshot); break; }
    };
    /// <summary>
    /// The pause button reads Resume while the pause expiry is still in the future.
    /// </summary>
    private void RefreshLabels() { _heading.Text = "Beatrix · " + L("esta ventana", "this window"); _show.Content = L("Ver consejo", "Show advice"); _explainButton.Content = _toastExplain.Content = L("Explicar / preguntar", "Explain / ask"); _hide.Content = _toastDismiss.Content = L("Ocultar", "Dismiss"); _pause.Content = _paused > _now() ? L("Reanudar", "Resume") : L("Pausar 10 min", "Pause 10 min"); }
    private void CancelRanking() { _inference?.Cancel(); _inference = null; }
    private void ClosePopup() { _toast.Visibility = Visibility.Collapsed; CancelRanking(); }
    /// <summary>
    /// Clicks, wheel or keys inside the panel or popup are ignored. Any other input postpones
    /// automatic display by two seconds and cancels a running ranking.
    /// </summary>
    private void Interaction(object sender, InputEventArgs e) { if (!_expand.IsMouseOver && !_expand.IsKeyboardFocusWithin && !_toast.IsMouseOver && !_toast.IsKeyboardFocusWithin) { _interaction = _now(); CancelRanking(); } }
    private void Deactivated(object? sender, EventArgs e) { _expand.IsExpanded = false; ClosePopup(); }
    private void Closed(object? sender, EventArgs e) => Dispose();
    /// <summary>
    /// Setting _key to "" makes the next Refresh see a key change unless the snapshot key is also
    /// empty. That restarts the settle delay and redraws in the new language.
    /// </summary>
    private void LanguageChanged(object? sender, EventArgs e) { _key = ""; DisplayedKey = ""; _summary.Text = ""; _expand.IsExpanded = false; ClosePopup(); RefreshLabels(); }
    private void Tick(object? sender, EventArgs e) => Refresh();

    /// <summary>
    /// With manual true, the inactive, disabled, paused, settle and popup-throttle checks are all
    /// skipped, but a busy snapshot still blocks display.
    /// </summary>
    public void Refresh(bool manual = false)
    {
        if (Disposed) return;
        RefreshLabels();
        if (!_active() && !manual) { _expand.IsExpanded = false; ClosePopup(); return; }
        if (!manual && (!_enabled() || _paused > _now())) { DisplayedKey = ""; _summary.Text = ""; _expand.IsExpanded = false; ClosePopup(); return; }
        try
        {
            var state = _snapshot(); var key = state.Key;
            // A new key clears everything shown, so stale advice never sits beside a new
            // selection.
            if (key != _key) { _key = key; _changed = _now(); DisplayedKey = ""; _summary.Text = ""; _identity.Text = ""; _expand.IsExpanded = false; ClosePopup(); }
            _explainButton.IsEnabled = !state.Busy;
            if (state.Busy) { ClosePopup(); _identity.Text = L("Cálculo en curso; no interpreto un resultado parcial.", "Computation running; partial results are not interpreted."); return; }
            // Example: if the key changed one second ago, the tick returns without showing
            // anything. The next tick after two seconds shows the summary, unless the user has
            // clicked outside the panel in the meantime.
            if (!manual && (_now() - _changed < TimeSpan.FromSeconds(2) || _now() - _interaction < TimeSpan.FromSeconds(2) || System.Windows.Input.Mouse.LeftButton == MouseButtonState.Pressed)) return;
            _identity.Text = state.Identity + " · " + L("Reglas y hechos calculados · sólo lectura", "Rules and computed facts · read only"); _summary.Text = state.Summary; DisplayedKey = key; if (!_popups() && !manual) ClosePopup();
            // A popup open longer than 22 seconds closes on its own unless it is hovered or
            // focused.
            if (IsPopupVisible && _now() - _opened > TimeSpan.FromSeconds(22) && !_toast.IsMouseOver && !_toast.IsKeyboardFocusWithin) ClosePopup();
            // Auto popups need popups enabled, a key that was not dismissed or already shown, and
            // 25 seconds since the last popup. Example: after a popup for key A at t=0, a popup
            // for key B can appear no earlier than t=25.
            if (manual || (_popups() && _dismissed != key && !_seen.Contains(key) && _now() - _lastPopup >= TimeSpan.FromSeconds(25))) OpenPopup(state);
        }
        catch (Exception) { ClosePopup(); DisplayedKey = ""; _summary.Text = L("El contexto no está disponible; revise la selección de esta ventana.", "Context unavailable; review this window's selection."); _identity.Text = ""; _expand.IsExpanded = false; _explainButton.IsEnabled = false; }
    }

    private void OpenPopup(SecondaryAdviceSnapshot state) {
        // The key is marked as seen as soon as the popup opens, so each key pops up automatically
        // at most once until a pause toggle.
        _seen.Add(state.Key); _lastPopup = _opened = _now(); _expand.IsExpanded = false; _toastTitle.Text = "Beatrix · " + L("recomendación", "recommendation"); _toastSummary.Text = state.Summary;
        _next.Text = L("Siguiente paso: ", "Next step: ") + (string.IsNullOrWhiteSpace(state.NextStep) ? L("Abra Explicar / preguntar para revisar esta selección y sus fuentes.", "Open Explain / ask to review this selection and its sources.") : state.NextStep);
        _source.Text = L("Hechos y reglas de esta ventana · no modifica resultados.", "Window facts and rules · no results changed."); _toast.Visibility = Visibility.Visible;
        // For the impurity catalogue without approved weights, the policy explanation replaces the
        // source line and no ranking starts.
        if (state.Surface == "impurity-catalogue" && !ImpurityReleasePolicy.FineTunedWeightsApproved)
        {
            _source.Text = ImpurityReleasePolicy.Explanation(UiText.Language);
            return;
        }
        // Any earlier ranking is cancelled first, so only one result can write to the source line.
        // The task is not awaited because RankAsync handles its own exceptions.
        if (_rank != null) { CancelRanking(); var cancel = new CancellationTokenSource(); _inference = cancel; _ = RankAsync(state, cancel); }
    }
    /// <summary>
    /// Cancellation is swallowed silently. Other failures show a rule-based fallback, but only
    /// while the key is still current. The finally block clears _inference only if it still points
    /// at this token source, so a newer ranking is not dropped.
    /// </summary>
    private async Task RankAsync(SecondaryAdviceSnapshot state, CancellationTokenSource cancel) {
        try {
            var documents = await _rank!(state, cancel.Token);
            // A late result is discarded if the popup closed, the window became inactive, the
            // selection changed or a computation started while ranking ran.
            if (cancel.IsCancellationRequested || Disposed || !IsPopupVisible || !_active() || state.Key != _snapshot().Key || _snapshot().Busy) return;
            _source.Text = documents.Length == 0 ? L("LLM sin evidencia adicional; se conserva la recomendación por reglas.", "No additional LLM evidence; rule-based recommendation retained.") : L("Guía seleccionada por el LLM local: ", "Guidance selected by the local LLM: ") + string.Join(" · ", documents.Select(d => d.Title)); _source.ToolTip = _source.Text;
        } catch (OperationCanceledException) { } catch (Exception) { if (!Disposed && state.Key == _key) _source.Text = L("Consejo por reglas; LLM no disponible. Puede consultar las fuentes.", "Rule-based advice; LLM unavailable. Sources remain available."); } finally { if (ReferenceEquals(_inference, cancel)) _inference = null; cancel.Dispose(); }
    }
    public void ShowAdvice() => Refresh(true);
    /// <summary>
    /// Shows the message in the expanded panel. The next Refresh that shows a summary replaces it.
    /// </summary>
    public void ShowError(string message) { if (Disposed) return; DisplayedKey = ""; _identity.Text = ""; _summary.Text = L("No se pudo abrir la consulta: ", "Could not open the consultation: ") + message; _expand.IsExpanded = true; }
    /// <summary>
    /// Only the latest dismissed key is remembered, so an earlier dismissed key can pop up again
    /// after another key is dismissed.
    /// </summary>
    public void Dismiss() { _dismissed = _key; _expand.IsExpanded = false; ClosePopup(); }
    /// <summary>
    /// Removing the current key from _seen and resetting _lastPopup lets the current selection pop
    /// up straight away once automatic refresh runs again.
    /// </summary>
    public void TogglePause() { _paused = _paused > _now() ? DateTimeOffset.MinValue : _now() + TimeSpan.FromMinutes(10); _seen.Remove(_key!); _lastPopup = DateTimeOffset.MinValue; _expand.IsExpanded = false; ClosePopup(); RefreshLabels(); }
    /// <summary>
    /// The manual refresh first updates the enabled state from Busy, so Explain runs only on a
    /// snapshot that is not busy.
    /// </summary>
    public void Explain() { Refresh(true); ClosePopup(); if (_explainButton.IsEnabled && !Disposed) _explain(_window, _snapshot); }
    /// <summary>
    /// Safe to call twice. It removes every handler, stops the timer and detaches from the window,
    /// so later ticks or events cannot touch the controls.
    /// </summary>
    public void Dispose() { if (Disposed) return; Disposed = true; ClosePopup(); _timer.Stop(); _timer.Tick -= Tick; _window.PreviewMouseDown -= Interaction; _window.PreviewMouseWheel -= Interaction; _window.PreviewKeyDown -= Interaction; _window.Deactivated -= Deactivated; _window.Closed -= Closed; UiText.LanguageChanged -= LanguageChanged; _window.ClearValue(InstanceProperty); DisplayedKey = ""; _summary.Text = ""; }
}
