/*
 * Records an earlier ramp that may be offered as a reference. Matches checks it against a sample
 * configuration, and any path or parse failure of the listed kinds yields false instead of
 * propagating.
 */
using System;
using System.IO;
using System.Linq;

namespace PelbeTor.App.ViewModels;

/// <summary>Strictly earlier ramp that may serve as a reference.</summary>
public sealed record PreviousReferenceRampContext(
    Guid OwnerProjectId,
    string DataRoot,
    int ProcessNumber,
    string CurrentExperiments,
    string SampleName,
    string PreviousExperiments)
{
    /// <summary>True only when process, data root, and experiments identify a strictly earlier predecessor.</summary>
    public bool Matches(PelbeTor.Core.SampleConfiguration sample)
    {
        try
        {
            // Experiment lists are sorted, so order is ignored but duplicates still count;
            // previous max 4 with current min 5 passes, while 5 and 5 fails.
            return OwnerProjectId != Guid.Empty
                && ProcessNumber == sample.ProcessNumber
                && Path.GetFullPath(DataRoot).TrimEnd('\\', '/').Equals(
                    Path.GetFullPath(sample.DataRoot).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                && Core.ExperimentExpression.Parse(CurrentExperiments).Order().SequenceEqual(
                    Core.ExperimentExpression.Parse(sample.ExperimentExpression).Order())
                && Core.ExperimentExpression.Parse(PreviousExperiments).Max() <
                    Core.ExperimentExpression.Parse(CurrentExperiments).Min();
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or FormatException or InvalidOperationException)
        {
            // Covers invalid paths, unparsable expressions, and empty lists where Max or Min
            // throws.
            return false;
        }
    }
}
