using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

// The LLM step of the proactive advisor, which TickAsync starts without awaiting.
public sealed partial class ProactiveAdvisorViewModel
{
    /// <summary>
    /// Reads the current spectrum's regions, proposes the catalogue candidates at the focus (the
    /// cursor's nearest maximum, else the most prominent candidate maximum) as a rule tip, then,
    /// with the local model installed and the weights allowed for these documents, lets it select
    /// among them in the background and replaces the tip with the validated selection. Results are
    /// never touched; a failure backs the cadence off.
    /// </summary>
    private async Task AnalyzeAsync(ScientificHelpContext context, string key)
    {
        _cancel?.Cancel();
        var cancel = _cancel = new CancellationTokenSource();
        var token = cancel.Token;
        IsRunning = true;
        Status = L("Beatrix · leyendo las regiones del espectro…", "Beatrix · reading the spectrum regions…");
        try
        {
            var region = await _session.GetAsync();
            token.ThrowIfCancellationRequested();
            if (region is null || region.Scan.Error is not null || key != _key)
            {
                Status = region?.Scan.Error ?? L("Beatrix · sin espectro actual que analizar", "Beatrix · no current spectrum to analyse");
                return;
            }
            double? focus = context.CursorPpm is { } cursor
                ? SpectralAssignmentAdvice.NearestPeak(region.Scan, cursor)?.ObservedPpm ?? cursor
                : region.Scan.Matches.Where(m => m.State == "candidate").SelectMany(m => m.Peaks).MaxBy(p => p.Prominence)?.ObservedPpm;
            if (focus is not { } ppm)
            {
                Status = L("Beatrix · ninguna región candidata en este espectro", "Beatrix · no candidate region in this spectrum");
                return;
            }
            string question = L($"¿Qué puede ser la señal en δ {ppm.ToString("0.####", UiText.Culture)} ppm?", $"What could the signal at δ {ppm.ToString("0.####", UiText.Culture)} ppm be?");
            var input = LocalAssistantContract.Build(question, UiText.Language, context, region.Scan, ppm, region.References);
            if (input.Candidates.Count == 0)
            {
                Status = L("Beatrix · sin candidatas del catálogo en el foco", "Beatrix · no catalogue candidates at the focus");
                return;
            }
            var tip = CreateCandidateTip(key, context, new ProactiveAdvicePlan(input, ppm), region.Scan);
            AddTip(tip);
            Status = L("Beatrix · hipótesis del catálogo disponibles", "Beatrix · catalogue hypotheses available");
            // The impurity release gate keeps those documents away from the weights.
            if (!_runtime.IsInstalled || ImpurityReleasePolicy.DocumentaryOnly(input.Evidence)) return;
            Status = L("Beatrix · el modelo local revisa las hipótesis…", "Beatrix · the local model is reviewing the hypotheses…");
            var answer = await _runtime.AskAsync(input, _host.HelpComputeProfile == "advanced", true, token);
            var selection = LocalAssistantContract.Validate(answer.RawJson, input);
            token.ThrowIfCancellationRequested();
            if (key != _key || !_session.IsCurrent(region)) return;
            var chosen = selection.CandidateIds.Select(id => input.Candidates.Single(c => c.Id == id).Title)
                .Concat(selection.EvidenceIds.Select(id => input.Evidence.Single(d => d.Id == id).Title)).ToArray();
            ReplaceTip(tip with
            {
                Detail = tip.Detail + "\n\n" + (chosen.Length == 0
                    ? L("Modelo local: evidencia insuficiente para priorizar.", "Local model: insufficient evidence to prioritise.")
                    : L("Priorizado por el modelo local (selección, no identificación): ", "Prioritised by the local model (selection, not identification): ") + string.Join("; ", chosen)),
                Origin = L("Reglas del catálogo + selección del modelo local", "Catalogue rules + local model selection"),
                IsLlm = true,
            });
            Status = L("Beatrix · selección del modelo local añadida", "Beatrix · local model selection added");
        }
        catch (OperationCanceledException)
        {
            Status = L("Beatrix · análisis interrumpido por un cambio", "Beatrix · analysis interrupted by a change");
        }
        catch (Exception error)
        {
            _cadence.Failure(_now());
            ErrorDetail = error.Message;
            Status = L("Ayuda pausada por un error; los cálculos no cambian.", "Help backed off after an error; calculations are unchanged.");
        }
        finally
        {
            if (ReferenceEquals(_cancel, cancel)) _cancel = null;
            cancel.Dispose();
            IsRunning = false;
        }
    }
}
