/*
 * Declares small records used by the convection window, plus a handler that recalculates the final
 * table and reports from a loaded control. The handler refuses to run during other work, passes
 * one cancellation token to the calculation, and awaits it inside a progress activity. It then
 * refreshes the workflow unless the window has closed.
 */
using PelbeTor.App;
using PelbeTor.App.Controls;
using PelbeTor.Core;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PelbeTor.App.Views;

public partial class ConvectionWindow : Window
{
    public sealed partial record GuidedRequirement;
    public sealed record ComplexChoice(ComplexFlowFit Fit, string Display);
    public sealed record WorkflowIssue(string Id, string Text, string Action);
    public sealed record ModelChoice(FlowModelFit Fit, string Display, bool IsNull = false);
    public sealed record OverviewRow(FlowDiagnosis Diagnosis, string Signal, string Ppm, string Verdict, string Impact);
    public sealed partial record RevisionMetric(string Property, double Value);
    private async Task ApplyFinalCalculation(object sender, RoutedEventArgs e)
    {
        // A non-null _cancel or a busy window means another operation is running; without a
        // control link or calculation delegate there is nothing to recalculate.
        if (_cancel != null || WindowActivity.IsBusy(this) || _controlLink == null || UseControlMolecular == null)
            throw new InvalidOperationException(L("Calcule o cargue primero el control y espere a que termine la operación actual.", "Calculate or load the control first and finish the current operation."));
        EnsureControlContext(_controlLink.Result);
        using var cancellation = new CancellationTokenSource();
        // Closing the window cancels the calculation; finally detaches this handler before the
        // using disposes the token source.
        EventHandler close = (_, _) => cancellation.Cancel();
        Closed += close;
        try
        {
            var calculation = UseControlMolecular(_controlLink.Folder, cancellation.Token);
            using (WindowActivity.Begin(this, "Recalculando tabla final e informes desde el control", "Recalculating final table and reports from control", cancellation.Cancel, true, FinalCalculationProgress))
            {
                await calculation;
                // Set only after the calculation finishes without throwing.
                _guideFinalApplied = true;
                StatusText.Text = L("Tabla final e informes recalculados desde el control. Resultados originales conservados.", "Final table and reports recalculated from control. Original results retained.");
            }
        }
        catch (OperationCanceledException) { throw new OperationCanceledException(L("Cancelado: no se ha sustituido la tabla final.", "Cancelled: the final table has not been replaced.")); }
        finally
        {
            Closed -= close;
            if (!_closed) RefreshWorkflow();
        }
    }
}
