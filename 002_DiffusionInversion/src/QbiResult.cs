/*
 * Immutable record holding signal and ODF coefficients, harmonic multipliers, prediction, residual
 * and timing, with a default domain and normalization flag.
 */
using static System.Math;

namespace DiffusionInversion;

public sealed record QbiResult(
    double[,] SignalCoefficients,
    double[,] OdfCoefficients,
    double[] HarmonicMultipliers,
    double[,] Prediction,
    double[,] Residual,
    double Seconds,
    string Domain="diffusion_MRI_QBI",
    bool NormalizedProbability=false);
