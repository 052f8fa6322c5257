/*
 * Immutable record bundling coefficient, dictionary, prediction and residual matrices with
 * shell-level counterparts, engine name, timing and positivity flag; domain and normalization
 * default.
 */
namespace DiffusionInversion;

public sealed record MowResult(
    double[,] Coefficients,
    double[,] Dictionary,
    double[,] Prediction,
    double[,] Residual,
    string Engine,
    bool Positive,
    double Seconds,
    double[,] ShellProfile,
    double[,] ShellDictionary,
    string Domain="diffusion_MRI_tensor_or_Wishart_dictionary",
    bool ShellNormalizedProbability=false);
