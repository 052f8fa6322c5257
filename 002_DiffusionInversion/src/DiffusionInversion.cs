using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;

namespace DiffusionInversion;

/// <summary>
/// Controls the Variable-Projection fitter.
/// </summary>
/// <param name="Components">Number of diffusion components (J).</param>
/// <param name="MinimumD">Lower bound for diffusion coefficients.</param>
/// <param name="MaximumD">Upper bound for diffusion coefficients.</param>
/// <param name="Starts">Number of multi-start optimization attempts.</param>
/// <param name="MaxEvaluations">Maximum optimizer evaluations per start.</param>
/// <param name="Tolerance">Optimizer convergence tolerance.</param>
/// <param name="Positive">Constrain concentrations to be positive.</param>
/// <param name="Method">vp or hybrid_vpmcr.</param>
/// <param name="Initial">Optional initial diffusion coefficients.</param>
/// <param name="FixedDiffusion">Optional columns for partially known diffusion.</param>
/// <param name="Nug">Optional spectral weights.</param>
/// <param name="HybridWeight">Spectral weighting fraction for hybrid_vpmcr.</param>
public sealed record VpOptions(
    int Components = 1,
    double MinimumD = 1.0e-12,
    double MaximumD = 1.0e-8,
    int Starts = 4,
    int MaxEvaluations = 1000,
    double Tolerance = 1.0e-9,
    bool Positive = true,
    string Method = "vp",
    double[]? Initial = null,
    double[]? FixedDiffusion = null,
    double[]? Nug = null,
    double HybridWeight = 0.5);

/// <summary>
/// Decomposition fit output.
/// </summary>
public sealed record DecompositionResult(
    string Method,
    double[,] Decays,
    double[,] Spectra,
    double[,] Prediction,
    double Objective,
    bool Converged,
    int Iterations,
    Dictionary<string, object> Diagnostics);
