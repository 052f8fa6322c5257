/*
 * Runs the convection diagnosis window. Its handlers redraw comparison figures, export a
 * diagnostic report and walk the user through a guided correction workflow. The shared state is
 * `_audit` (the latest analysis), the selected `FlowDiagnosis`, and `_cancel`, which is non-null
 * while an export or other background job runs. A non-null `_cancel` blocks a second export and
 * makes `RefreshGuide` disable its buttons. `RefreshGuide` rebuilds the guided card from this
 * state plus the `_guide*` flags, which the guide click handlers set before calling `ShowGuide`.
 * Expert mode swaps the guide for the tabbed view, and both views drive the same analysis data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PelbeTor.App.Controls;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.App.Views;

public partial class ConvectionWindow : Window
{
	/// <summary>
	/// Routes correction buttons by their Tag string. A null or unrecognized tag falls through the
	/// switch and does nothing.
	/// </summary>
	private void CorrectionAction_Click(object sender, RoutedEventArgs e)
	{
		string text = (sender as FrameworkElement)?.Tag?.ToString();
		switch (text)
		{
		case "settings":
			// "settings" opens source page 3 and "references" opens page 2 through
			// `NavigateToSource`.
			NavigateToSource(3);
			break;
		case "references":
			NavigateToSource(2);
			break;
		case "encoding":
			EncodingText.BringIntoView();
			EncodingButton.Focus();
			StatusText.Text = L("Importe una revisión de momentos de gradiente de la secuencia real. No basta rellenar una plantilla. Tras importarla, vuelva a analizar.", "Import reviewed gradient moments for the actual sequence. Filling a template is not enough. Analyze again after import.");
			break;
		case "noise":
			// Reuses the noise inspector click handler, passing this window as the sender.
			NoiseInspector_Click(this, new RoutedEventArgs());
			break;
		case "checks":
			// Tab index 2 is selected before scrolling so that `ModelsGrid` is in the visible tab
			// when `BringIntoView` runs.
			Tabs.SelectedIndex = 2;
			ModelsGrid.BringIntoView();
			break;
		case "note":
			ReviewBox.BringIntoView();
			ReviewBox.Focus();
			break;
		}
	}

	private void FigureOptions_Click(object sender, RoutedEventArgs e)
	{
		RefreshFigures();
	}

	/// <summary>
	/// Redraws only when an audit exists and the signal selection is a `FlowDiagnosis`. Otherwise
	/// the plots keep whatever they last showed.
	/// </summary>
	private void RefreshFigures()
	{
		if (_audit != null && SignalBox.SelectedItem is FlowDiagnosis selectedItem)
		{
			// The trend figure depends on the whole audit and the standards checkbox. A null
			// `IsChecked` counts as unchecked.
			FlowFigure trend = FlowFigures.Trend(_audit, IncludeStandards.IsChecked == true, UiText.Language);
			// The echo figure depends on the selected diagnosis and the chosen model fit, which is
			// null when no `ModelChoice` is selected, plus the tail-detail checkbox.
			FlowFigure echoes = FlowFigures.Echoes(selectedItem, (ModelBox.SelectedItem as ModelChoice)?.Fit, TailDetail.IsChecked == true, UiText.Language);
			ComparisonTrendTitle.Text = trend.Title;
			ComparisonTrendNote.Text = trend.Note;
			ComparisonEchoTitle.Text = echoes.Title;
			ComparisonEchoNote.Text = echoes.Note;
			Draw(ComparisonTrendPlot, ComparisonTrendLegend, trend);
			Draw(ComparisonEchoPlot, ComparisonEchoLegend, echoes);
		}
	}

	/// <summary>
	/// Fills a plot and its legend from one figure. It is static and touches only the controls
	/// passed in, so both comparison plots share it.
	/// </summary>
	private static void Draw(ScientificPlot plot, WrapPanel legend, FlowFigure figure)
	{
		// The primary data is given a transparent brush, while each series is handed over
		// separately as an overlay curve with its own colour.
		plot.PrimaryBrush = Brushes.Transparent;
		// `SelectMany` joins every series end to end. For example, series of 3 and 5 points give 8
		// X values and 8 Y values in the primary arrays.
		plot.XValues = figure.Series.SelectMany((FlowFigureSeries s) => s.X).ToArray();
		plot.YValues = figure.Series.SelectMany((FlowFigureSeries s) => s.Y).ToArray();
		plot.XAxisTitle = figure.XTitle;
		plot.YAxisTitle = figure.YTitle;
		plot.SecondaryYValues = Array.Empty<double>();
		// Each series colour string is parsed by `ColorConverter`, which throws on a string it
		// cannot parse. The last `PlotCurve` argument is the inverse of the series' `Line` flag.
		plot.OverlaySeries = figure.Series.Select((FlowFigureSeries s) => new PlotCurve(s.X, s.Y, new SolidColorBrush((Color)ColorConverter.ConvertFromString(s.Color)), s.Dashed, s.Points, !s.Line)).ToArray();
		// Only the language code "es" gets Spanish. Any other value gets the English message.
		plot.EmptyMessage = ((!(UiText.Language == "es")) ? "No data for this selection" : "Sin datos para esta selección");
		// Resets zoom and pan so the view fits the new data instead of keeping the previous
		// figure's range.
		plot.ResetView();
		// The legend is cleared first because this method runs on every refresh, and appending
		// alone would duplicate entries.
		legend.Children.Clear();
		foreach (FlowFigureSeries item in figure.Series)
		{
			// Point series get a dot marker and line series a dash. The text is tinted with the
			// same parsed colour as the curve.
			legend.Children.Add(new TextBlock
			{
				Text = (item.Points ? "● " : "─ ") + item.Label,
				Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(item.Color)),
				Margin = new Thickness(0.0, 0.0, 14.0, 4.0),
				TextWrapping = TextWrapping.Wrap,
				MaxWidth = 400.0
			});
		}
	}

	/// <summary>
	/// Requires a loaded audit, a selected `FlowDiagnosis` and no running job (`_cancel` null).
	/// Otherwise it throws `InvalidOperationException` with a localized message, which the click
	/// handler shows in the status bar.
	/// </summary>
	public async Task<string> ExportDiagnosticAsync()
	{
		if (_audit == null || SignalBox.SelectedItem is not FlowDiagnosis selected || _cancel != null)
		{
			throw new InvalidOperationException(L("Primero cargue un diagnóstico y espere a que termine el cálculo.", "Load a diagnosis first and wait for computation to finish."));
		}
		StatusText.Text = L("Exportando diagnóstico, figuras y trazabilidad…", "Exporting diagnosis, figures and provenance…");
		// `_cancel` is set before the first await, so a second call or a guide refresh during the
		// export sees the window as busy.
		_cancel = new CancellationTokenSource();
		Busy(active: true);
		try
		{
			// The model and token are read on the UI thread before `Task.Run`, because WPF
			// controls may not be read from the worker thread.
			FlowModelFit model = (ModelBox.SelectedItem as ModelChoice)?.Fit;
			CancellationToken token = _cancel.Token;
			// The token goes to both `Task.Run` and `ExportAsync`. Cancelling before the work
			// starts makes the await throw `OperationCanceledException`.
			string result = await Task.Run(() => FlowFigures.ExportAsync(_audit, selected, model, OutputRoot, ReportLanguage, token), token);
			// The returned report path also gives the output folder, which enables the folder
			// button.
			_folder = Path.GetDirectoryName(result);
			FolderButton.IsEnabled = true;
			StatusText.Text = L("Informe diagnóstico + SVG exportados. Sin corrección aplicada: ", "Diagnostic report + SVG exported. No correction applied: ") + result;
			return result;
		}
		finally
		{
			// Runs on success, failure and cancellation alike. Clearing `_cancel` lets the next
			// export or guide action proceed; leaving it set would block them permanently.
			_cancel.Dispose();
			_cancel = null;
			Busy(active: false);
		}
	}

	/// <summary>
	/// All exceptions are caught here because an async void method has no task to carry them to a
	/// caller.
	/// </summary>
	private async void ExportDiagnostic_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			// Opens the exported report with the shell's default application for its file type.
			Process.Start(new ProcessStartInfo(await ExportDiagnosticAsync())
			{
				UseShellExecute = true
			});
		}
		catch (OperationCanceledException)
		{
			// Cancellation gets its own message. Any other failure shows the exception text
			// directly.
			StatusText.Text = L("Exportación cancelada; originales intactos.", "Export cancelled; originals unchanged.");
		}
		catch (Exception ex)
		{
			StatusText.Text = ex.Message;
		}
	}
	/// <summary>
	/// Init-only callback assigned when the window is created. Nothing in these handlers invokes
	/// it.
	/// </summary>
	public Func<Task> PreparePhysicalEngine { get; init; }

	/// <summary>
	/// A null `IsChecked` counts as not expert, so the window is in guided mode.
	/// </summary>
	private bool IsGuided => ! (ExpertMode.IsChecked ?? false);

	private void ExpertModeChanged(object sender, RoutedEventArgs e)
	{
		// This handler can fire before the named elements are assigned, so it returns early until
		// both `GuideView` and `Tabs` exist.
		if (GuideView == null || Tabs == null) return;
		GuideView.Visibility = IsGuided ? Visibility.Visible : Visibility.Collapsed;
		// The chained assignment gives `Tabs` and `AdvancedToolbar` the same visibility, always
		// the opposite of `GuideView`.
		Tabs.Visibility = AdvancedToolbar.Visibility = IsGuided ? Visibility.Collapsed : Visibility.Visible;
		RefreshWorkflow();
	}

	/// <summary>
	/// Checks expert mode. When a tab is given, it is selected after the mode changes.
	/// </summary>
	public void ShowExpertView(TabItem tab = null)
	{
		ExpertMode.IsChecked = true;
		if (tab != null) Tabs.SelectedItem = tab;
	}

	public void ShowGuide()
	{
		ExpertMode.IsChecked = false;
		// The guide is rebuilt before scrolling, so the user lands at the top of the refreshed
		// card.
		RefreshGuide();
		GuideView.ScrollToTop();
	}

	private void RefreshGuide()
	{
		// Does nothing until the window is initialized and the guide title exists.
		if (GuideTitle == null || !IsInitialized) return;
		// Busy covers both this window's own job (`_cancel`) and any activity registered through
		// `WindowActivity`.
		bool busy = _cancel != null || WindowActivity.IsBusy(this);
		// Only the first source issue is shown. It outranks every other guide step.
		var issue = SourceIssues().FirstOrDefault();
		var diagnosis = SignalBox.SelectedItem as FlowDiagnosis;
		bool current = false;
		// The audit counts as current only if its schema string matches and its request context
		// matches the present inputs. Any exception during the check leaves `current` false, which
		// sends the user back to analysis.
		try { current = _audit is not null && _audit.Schema == "resinatonce.flow.v6" && ControlDiffusionService.ContextMatches(CurrentInput(Number(WidthBox), _encoding), _audit.Study.Request); } catch { }
		bool controlAvailable = false;
		// A control result is usable only when `EnsureControlContext` accepts it without throwing.
		if (_controlLink is not null) { try { EnsureControlContext(_controlLink.Result); controlAvailable = true; } catch { } }
		GuideDiagnosisCard.Visibility = current && diagnosis is not null ? Visibility.Visible : Visibility.Collapsed;
		if (current && diagnosis is not null)
		{
			var conclusion = FlowConclusion.From(diagnosis);
			GuideDiagnosisTitle.Text = conclusion.Title(UiText.Language) + " · " + diagnosis.Input.Label;
			GuideDiagnosisExplanation.Text = conclusion.DecisionExplanation(UiText.Language);
			// The card background depends on whether detection says no correction is needed. A
			// null `Detection` takes the second colour.
			GuideDiagnosisCard.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(diagnosis.Detection?.NoCorrectionIndicated == true ? "#EDF9F4" : "#FFF3DF"));
		}
		// Value, origin and secondary action are cleared first. Branches that do not set them
		// leave them empty, and the checks at the end then hide them.
		GuideValue.Text = ""; GuideOrigin.Text = ""; _guideSecondaryAction = "";
		GuideControlForm.Visibility = GuidePhysicalPlan.Visibility = Visibility.Collapsed;
		// Alternatives appear only for a current, non-reference diagnosis.
		GuideAlternatives.Visibility = current && diagnosis is { Input.IsReference: false } ? Visibility.Visible : Visibility.Collapsed;
		// `!= true` keeps the physical choice enabled when detection is null.
		GuidePhysicalChoice.IsEnabled = diagnosis?.Detection?.NoCorrectionIndicated != true;
		GuideCard.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EAF5FA"));
		GuideProgress.Text = L("1 · Diagnóstico   →   2 · Calcular resultados finales   →   3 · Informe con procedencia", "1 · Diagnosis   →   2 · Calculate final results   →   3 · Report with provenance");
		// The else-if chain picks one step, and the first matching condition wins. The order is:
		// source issues, stale analysis, sample selection, physical review, control editing,
		// control with molecular option, control available, pending revision, no correction, then
		// the default.
		if (issue is not null) Advance(L("Primero: prepara la adquisición","First: prepare the acquisition"), issue.Text, issue.Id, issue.Action);
		else if (!current) Advance(L("Vamos a comprobar tu medida","Let's check your measurement"), L("Analizaré las rampas seleccionadas y te indicaré qué resultado se puede obtener. Este paso no cambia tus resultados.","I will analyze the selected ramps and show what result can be obtained. This step does not change your results."), "diagnosis", L("Analizar mis rampas","Analyze my ramps"));
		else if (diagnosis is null || diagnosis.Input.IsReference) Advance(L("Elige la señal de la muestra","Choose the sample signal"), L("En SEÑAL REVISADA selecciona el pico del polímero. El disolvente y las referencias se evalúan aparte; no sustituyen a la muestra.","Under REVIEWED SIGNAL choose the polymer peak. Solvent and standards are assessed separately; they do not replace the sample."), "signal", L("Seleccionar señal de muestra","Select sample signal"));
		else if (_guidePhysicalReview && diagnosis.Detection?.NoCorrectionIndicated != true)
		{
			// Ready means `ReviewBlocks` returns nothing. Otherwise the action goes back to an
			// available control result, or else to diagnostic export.
			bool ready = ReviewBlocks().Length == 0;
			Advance(ready ? L("Puedes iniciar la comprobación de la corrección","You can start checking the correction") : L("Esta adquisición necesita revisión antes de corregirse","This acquisition needs review before correction"),
				ready ? L("Los requisitos iniciales están completos. Revisa el modelo y calcula la distribución; su validación aún puede rechazarla.","Initial requirements are complete. Review the model and calculate the distribution; validation may still reject it.") : L("Todavía no hay una distribución corregida aprobada. Abajo separo lo que puede preparar la aplicación de lo que requiere evidencia del experimento.","There is no approved corrected distribution yet. Below I separate app setup from requirements needing experimental evidence."),
				ready ? "expert" : controlAvailable ? "control_result" : "export", ready ? L("Revisar e iniciar inversión","Review and start inversion") : controlAvailable ? L("Volver al D del control disponible","Return to available control D") : L("Exportar diagnóstico para revisión","Export diagnosis for review"));
			GuidePhysicalPlan.Visibility = Visibility.Visible;
			// The requirement list is rebuilt on each refresh from the current diagnosis.
			GuideRequirements.ItemsSource = BuildGuidedRequirements(diagnosis);
			GuidePhysicalExplanation.Text = L("Los valores físicos deben derivarse del experimento. Si falta información de la secuencia o los modelos discrepan, entrega el diagnóstico al responsable de RMN. Cambiar el motor o escribir una nota no resuelve esos problemas.","Physical values must be derived from the experiment. If sequence information is missing or models disagree, give the diagnosis to the NMR specialist. Changing the engine or writing a note does not resolve those issues.");
		}
		else if (_guideControlEditing)
		{
			// The first unresolved control issue drives both the message and whether the action
			// fills inputs or calculates.
			var firstControl = ControlIssues().FirstOrDefault();
			Advance(L("Obtén D de tu medida sin convección","Obtain D from your no-convection measurement"),
				firstControl is null ? L("Los campos están completos. Comprobaré los datos y la estabilidad; aún no hay una corrección aprobada.","The form is complete. I will check the data and stability; no correction has been approved yet.") : L("Completa los tres pasos de abajo. Siguiente: ","Complete the three steps below. Next: ") + firstControl.Text,
				firstControl is null ? "calculate_control" : "control_input",
				firstControl is null ? L("Calcular D del control","Calculate control D") : L("Ir al siguiente dato pendiente","Go to the next missing input"));
			GuideControlForm.Visibility = Visibility.Visible;
			// `_audit` is non-null here because a stale or missing audit is handled by an earlier
			// branch.
			GuideControlRanges.Text = L("Experimentos: ","Experiments: ") + string.Join("; ", _audit!.Study.Request.Samples.Select(s => s.ExperimentExpression));
			// The secondary button loads a previously saved control result.
			_guideSecondaryAction = "load_control"; GuideSecondary.Content = L("Ya tengo un resultado guardado","I have a saved result");
		}
		else if (controlAvailable && UseControlMolecular != null)
		{
			// When the final table is applied and there is no source page navigator, the action id
			// is "done", which disables the primary button at the end.
			Advance(_guideFinalApplied ? L("Resultados finales e informes preparados","Final results and reports ready") : L("Control comprobado: falta recalcular la tabla final","Control checked: recalculate the final table next"),
				_guideFinalApplied ? L("D, Rh, distribución y masas aparentes proceden de una nueva inversión del control. El informe identifica la medida convectiva original y el control utilizado; los originales se conservan.","D, Rh, distribution and apparent masses come from a fresh control inversion. The report identifies the original convective measurement and the control used; originals are retained.") : L("El siguiente botón calcula la distribución del control, aplica las referencias y la temperatura según la configuración, recalcula D, Rh y masas aparentes y genera los informes. No es una reconstrucción de la señal convectiva. Si una comprobación falla, la tabla original no se sustituye.","The next button calculates the control distribution, applies configured standards and temperature corrections, recalculates D, Rh and apparent masses, and generates reports. It is not reconstruction of the convective signal. If a check fails, the original table is not replaced."),
				_guideFinalApplied ? (NavigateSourcePage is null ? "done" : "view_results") : "finalize_control", _guideFinalApplied ? L("Ver resultados finales e informe","View final results and report") : L("Recalcular resultados finales e informe","Recalculate final results and report"));
			// `_controlLink` is non-null here because `controlAvailable` only becomes true after
			// that check.
			GuideValue.Text = ""; GuideOrigin.Text = L("Medida control: ","Control measurement: ") + _controlLink!.Result.ControlRoot;
			GuideCard.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EDF9F4"));
		}
		else if (controlAvailable)
		{
			Advance(_guideApplied ? L("D del control incorporado a Resultados","Control D added to Results") : L("Tu coeficiente D del control ya está disponible","Your control D coefficient is already available"), L("No necesitas resolver los requisitos de inversión experta para usar este coeficiente. Procede de otra adquisición de la misma preparación, no de corregir la señal con convección. Las masas y distribuciones originales no cambian.","You do not need to resolve expert-inversion requirements to use this coefficient. It comes from another acquisition of the same preparation, not from correcting the convection signal. Original masses and distributions remain unchanged."),
				_guideApplied ? (NavigateSourcePage is null ? "done" : "view_results") : "apply_control", _guideApplied ? (NavigateSourcePage is null ? L("Guardado en Resultados","Saved in Results") : L("Ver D en Resultados","View D in Results")) : L("Usar D del control en Resultados","Use control D in Results"));
			// The progress line is overwritten to show the first two steps as complete.
			GuideProgress.Text = L("1 · Diagnóstico disponible   ✓   2 · D del control verificado   →   3 · Usarlo en Resultados", "1 · Diagnosis available   ✓   2 · Control D verified   →   3 · Use in Results");
			// Shows the control D value in the current language together with the control
			// measurement it came from.
			GuideValue.Text = _controlLink!.Result.ValueText(UiText.Language); GuideOrigin.Text = L("Origen de D: ","Source of D: ") + _controlLink.Result.ControlRoot;
			_guideSecondaryAction = "control_report"; GuideSecondary.Content = L("Ver método e informe","View method and report");
			GuideCard.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EDF9F4"));
		}
		else if (_revisionFolder != null && ApplyResultButton.IsEnabled)
			Advance(L("Hay una revisión corregida calculada","A calculated corrected revision is available"), L("Se conservarán los originales. Revisa el resultado condicional y actívalo explícitamente en Resultados.","Originals will be retained. Review the conditional result and explicitly activate it in Results."), "revision", L("Revisar resultado y aplicar","Review result and apply"));
		else if (diagnosis.Detection?.NoCorrectionIndicated == true)
		{
			// `diagnosis` is non-null here because a null diagnosis is caught by the sample
			// selection branch.
			Advance(L("No se indica corrección por convección","Convection correction is not indicated"), L("En esta comprobación no se detecta convección que requiera corregir D. Puedes continuar con el análisis molecular; esto no valida por sí solo calibración, distribución ni masa.","This assessment does not detect convection requiring correction of D. You can continue molecular analysis; this alone does not validate calibration, distribution or mass."),
				"continue", L("Continuar con análisis molecular","Continue molecular analysis"));
		}
		else
		{
			// The default step offers the control route first. The secondary button switches the
			// guide to physical review.
			Advance(L("Siguiente: obtener valores finales sin el sesgo convectivo","Next: obtain final values without convective bias"), L("Si tienes una medida sin convección de la misma preparación, selecciónala: comprobaremos el control y recalcularemos allí la tabla final y su informe. Para corregir directamente esta adquisición, abre la alternativa de abajo; requiere un modelo de flujo verificable.","If you have a no-convection measurement of the same preparation, select it: we will check the control and recalculate its final table and report. To correct this acquisition directly, open the alternative below; it requires a verifiable flow model."),
				"start_control", L("Elegir mi medida sin convección","Choose my no-convection measurement"));
			_guideSecondaryAction = "physical"; GuideSecondary.Content = L("No tengo control · ver alternativas","No control · view alternatives");
		}

		// Empty texts are collapsed so that no blank rows appear in the card.
		GuideValue.Visibility = string.IsNullOrEmpty(GuideValue.Text) ? Visibility.Collapsed : Visibility.Visible;
		GuideOrigin.Visibility = string.IsNullOrEmpty(GuideOrigin.Text) ? Visibility.Collapsed : Visibility.Visible;
		GuideSecondary.Visibility = _guideSecondaryAction.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
		// All guide inputs are disabled while busy. The primary button also stays disabled when
		// the action is "done".
		GuidePrimary.IsEnabled = !busy && GuideActionId != "done"; GuideSecondary.IsEnabled = !busy;
		GuideControlForm.IsEnabled = GuidePhysicalPlan.IsEnabled = GuideAlternatives.IsEnabled = !busy;
		GuideCalculate.IsEnabled = !busy; ExpertMode.IsEnabled = !busy;
	}

	/// <summary>
	/// Builds the physical-review checklist. Each entry is labelled as app-preparable or needing
	/// experimental data, and all entries share one background colour.
	/// </summary>
	private GuidedRequirement[] BuildGuidedRequirements(FlowDiagnosis d)
	{
		var list = new List<GuidedRequirement>();
		void add(bool physical, string t, string e, string b, string a) => list.Add(new GuidedRequirement(t, e, b, a, physical ? L("Requiere experimento u origen de datos","Requires experiment or data") : L("La aplicación puede preparar la opción","The app can prepare this option"), "#E3F2F4"));
		var s = _audit!.Study.Request.Settings;
		// The engine item appears if any one of three settings differs: the engine is not native,
		// TRAIn is not used, or alpha is not manual.
		if (s.InversionEngine != "native" || !InversionSettings.UsesTrain(s) || s.AlphaMode != "manual") add(false, L("Preparar el motor compatible","Prepare the compatible engine"), L("Esta inversión utiliza TRAIn nativo. Puedo seleccionar ese motor y el modo manual conservando termFac. Después hay que analizar de nuevo; no es una aprobación científica.","This inversion uses native TRAIn. I can select that engine and manual mode while retaining termFac. Reanalysis is then required; this is not scientific approval."), L("Configurar TRAIn nativo","Configure native TRAIn"), "engine");
		// The encoding item appears when no encoding is set or when any ramp of the selected input
		// has an unverified moment.
		if (_audit.Study.Request.Encoding == null || d.Input.Ramps.Any(r => !r.MomentVerified)) add(true, L("Falta verificar la codificación de movimiento","Motion encoding needs verification"), L("Se necesitan el programa de pulsos real, sus gradientes calibrados y la vía de coherencia RF para derivar los momentos. Solicita esta revisión al responsable de RMN; no uses una plantilla vacía como calibración.","The actual pulse program, calibrated gradients and RF coherence pathway are needed to derive the moments. Request an NMR specialist review; an empty template is not a calibration."), L("Exportar para el laboratorio","Export for the laboratory"), "export");
		if (d.Reasons.Contains("random_noise_not_verified")) add(true, L("El ruido necesita caracterización","Noise needs characterization"), L("El programa no ha podido tratar el ruido como aleatorio e independiente. La inspección muestra qué controles fallan; cambiar α no lo corrige.","The program could not treat noise as random and independent. Inspection shows which checks fail; changing alpha does not fix this."), L("Ver comprobación de ruido","View noise checks"), "noise");
		// The model item appears for any listed reason, or when every model fails. For example, a
		// model with spread 0.12 fails. `All` is true for an empty model list, so no models also
		// adds the item.
		if (d.Reasons.Any(r => r is "complex_joint_review_pending" or "structured_or_large_residuals" or "complex_residual_not_explained_by_symmetric_flow"
			or "model_dependent_D" or "competing_explanations_or_structured_residuals") || d.Models.All(m => !m.ResidualOk || m.Excluded || m.DModelSpread is > 0.10 or < -0.75))
			add(true, L("El modelo todavía no respalda una distribución corregida","The model does not yet support a corrected distribution"), L("Los límites pueden deberse a desacuerdo entre modelos, residuos o inestabilidad de D. No hay un ajuste de menú que garantice solucionarlo. El diagnóstico exportado conserva las comparaciones para decidir si hacen falta medidas adicionales.","Limits can arise from model disagreement, residuals or unstable D. No menu setting guarantees a solution. The exported diagnosis retains comparisons to decide whether additional measurements are needed."), L("Ver curvas y comprobaciones","View curves and checks"), "plots");
		// The check covers every reference in the audit, not only the selected diagnosis.
		if (_audit.Diagnoses.Any(r => r.Input.IsReference && r.DState != "conditionally_estimable")) add(true, L("Revisar también las referencias seleccionadas","Also review the selected standards"), L("El disolvente, TTMS, TSP u otra referencia deben superar sus propios controles antes de recalcular magnitudes moleculares. No se sustituyen ni eliminan automáticamente.","Solvent, TTMS, TSP or another standard must pass their own checks before recalculating molecular quantities. They are not replaced or removed automatically."), L("Ver referencias","View standards"), "references");
		// The expert-review item is always added last, so the list is never empty.
		add(false, L("Rejilla, modelo y justificación: revisión experta","Grid, model and review note: expert review"), L("Estos campos se revisan después de resolver la evidencia anterior. La lista técnica completa y la inversión siguen disponibles en modo experto.","Review these fields after resolving the evidence above. The complete technical list and inversion remain available in expert mode."), L("Abrir detalle experto","Open expert details"), "expert");
		return list.ToArray();
	}
	/// <summary>
	/// The control-editing and physical-review flags are set as mutually exclusive before the guide
	/// is rebuilt.
	/// </summary>
	private void GuideControl_Click(object sender, RoutedEventArgs e) { _guideControlEditing = true; _guidePhysicalReview = false; GuideError.Visibility = Visibility.Collapsed; ShowGuide(); }
	private void GuidePhysical_Click(object sender, RoutedEventArgs e) { _guidePhysicalReview = true; _guideControlEditing = false; GuideError.Visibility = Visibility.Collapsed; ShowGuide(); }
	/// <summary>
	/// Switches to expert view and then selects tab index 1.
	/// </summary>
	private void GuidePlots_Click(object sender, RoutedEventArgs e) { ShowExpertView(); Tabs.SelectedIndex = 1; }
	/// <summary>
	/// Any failure of the guided action is shown in the guide's error area instead of escaping the
	/// async void handler.
	/// </summary>
	private async void GuidePrimary_Click(object sender, RoutedEventArgs e)
	{
		try { await AdvanceGuideAsync(); }
		catch (Exception ex) { ShowGuideError(ex.Message); }
	}
}
