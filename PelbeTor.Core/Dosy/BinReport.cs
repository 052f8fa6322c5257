namespace PelbeTor.Core;

/// <summary>One experiment of a spectral BIN's attenuation, as a row of the BIN report table (columns bind these names).</summary>
public sealed record DosyBinExperiment(int Number, double ValuePpm, double PhysicalPositionMm, double Area, double Activity,
    double Diffusion, double R2, double RmsResidual, double Snr, bool Rejected, double B = double.NaN);

/// <summary>
/// The attenuation report of the independent BIN behind one map column. A transition column has no
/// such BIN, so the window gets no report at all rather than one synthesized from its neighbours.
/// </summary>
/// B is in s/m²; CorrectionFactor (fRef·fT) turns the measured D of the rows into the corrected one.
public sealed record DosyBinReport(string Label, DosyBinExperiment[] Experiments, double CorrectionFactor = 1);
