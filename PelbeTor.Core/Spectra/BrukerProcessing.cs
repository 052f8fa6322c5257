using System.IO;
namespace PelbeTor.Core;

/// <summary>The processing applied to a ramp's spectra and its identity, so a report can tell whether it still describes the same processed data.</summary>
public sealed record ProcessingAcquisitionIdentity(string DataRoot, int[] Experiments, int ProcessNumber)
{
    /// <summary>Normalised identity: full data path without trailing separator, experiments as the expression lists them.</summary>
    public static ProcessingAcquisitionIdentity Create(string dataRoot, string experimentExpression, int processNumber) =>
        new(Path.GetFullPath(dataRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            ExperimentExpression.Parse(experimentExpression), processNumber);
    public bool Equals(ProcessingAcquisitionIdentity? other) =>
        other is not null && string.Equals(DataRoot, other.DataRoot, StringComparison.OrdinalIgnoreCase)
        && Experiments.SequenceEqual(other.Experiments) && ProcessNumber == other.ProcessNumber;
    public override int GetHashCode() => HashCode.Combine(DataRoot.ToUpperInvariant(), Experiments.Length, ProcessNumber);
}

public static class BrukerProcessing
{
    /// <summary>Identifier of the processing workset (project folder + pdata number) a marker was created on.</summary>
    // A loaded map has no project file, so a null or empty folder is taken as the current directory rather than refused.
    public static string ProcessingWorksetId(string projectFolder, int processNumber) =>
        Path.GetFullPath(string.IsNullOrEmpty(projectFolder) ? "." : projectFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant()
        + "|pdata/" + processNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>One point column of a stored complex processing block, for the acquisitions of the ramp, in acquisition order.</summary>
    public static double[] ExtractSingleColumnComplex(ISet<int> acquisitions, System.Numerics.Complex[,] data, int column)
    {
        // A block holds one row per acquisition of the ramp; any other shape belongs to another ramp.
        if (data.GetLength(0) != acquisitions.Count || column < 0 || column >= data.GetLength(1))
            throw new InvalidDataException(UiText.L("El bloque procesado no corresponde a las adquisiciones de la rampa.", "The processing block does not match the ramp's acquisitions."));
        return Enumerable.Range(0, data.GetLength(0)).Select(r => data[r, column].Real).ToArray();
    }

    /// <summary>Short label of the spectral reference mode a marker was created under.</summary>
    public static string ReferenceShortLabel(ProjectionMode mode) => mode switch
    {
        ProjectionMode.LeftCrop => UiText.L("referencia izquierda", "left reference"),
        ProjectionMode.RightCrop => UiText.L("referencia derecha", "right reference"),
        ProjectionMode.TopSpin => UiText.L("referencia TopSpin", "TopSpin reference"),
        _ => mode.ToString()
    };
}
