/*
 * Defines two immutable records: one carries the settings for a run and the other carries the
 * matrices and status it returns.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace DiffusionInversion;

/// <summary>
/// Every parameter has a default, so callers pass only the settings they change; MaxIterations is
/// nullable, so null is a separate value from any count.
/// </summary>
public sealed record StructuredOptions(
    string Method = "adsplru",
    double Nuclear = 0.01,
    double Sparsity = 0.01,
    double Mu = 1.0,
    int? MaxIterations = null,
    double Tolerance = 1e-5,
    double Alpha = 1.0,
    double Sigma = 10.0,
    double Tau = 0.1);

/// <summary>
/// No parameter has a default, so every field must be supplied; Diagnostics allows null values.
/// </summary>
public sealed record StructuredResult(
    double[,] Coefficients,
    double[,] Prediction,
    double[,] Residual,
    object[] History,
    string Status,
    bool Converged,
    int Iterations,
    double Seconds,
    Dictionary<string, object?> Diagnostics);
