/*
 * Declares three immutable records: fitting options with defaults, the outcome of one fitted
 * window, and a full result that gathers all windows, fits, failures and warnings.
 */
namespace DiffusionInversion;

/// <summary>
/// Every parameter has a default, so new LocodosyOptions() gives Method "score", three components
/// and a 0.99 SVD cutoff.
/// </summary>
public sealed record LocodosyOptions(
    string Method = "score",
    int MaxComponents = 3,
    double SvdCutoff = 0.99,
    bool AutoReduce = true,
    double MinPercent = 5,
    double MaximumD = 5e-9,
    double ThresholdPercent = 5,
    int PaddingPoints = 1,
    int MaxEvaluations = 10000,
    bool Nonnegative = false);

/// <summary>
/// Only Error is optional and defaults to null.
/// </summary>
public sealed record LocodosyWindow(
    int Start,
    int Stop,
    int InitialOrder,
    int SelectedOrder,
    double[] Diffusion,
    double[,] Amplitudes,
    bool Converged,
    int Evaluations,
    string[] Exclusions,
    object[] History,
    double? KernelCondition,
    bool UnstableAmplitudes,
    string? Error = null);

/// <summary>
/// Entries of Fits are nullable.
/// </summary>
public sealed record LocodosyResult(
    double[] Diffusion,
    double[,] Amplitudes,
    double[,] Prediction,
    int[][] Windows,
    LocodosyWindow?[] Fits,
    string[] Failures,
    double Seconds,
    string[] Warnings);
