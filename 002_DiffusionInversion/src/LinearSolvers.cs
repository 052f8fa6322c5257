/*
 * Declares records for solver settings and outcomes; LinearOptions defaults to the "kaczmarz"
 * method, regularization 1e-3, at most 500 iterations, tolerance 1e-8 and seed 1.
 */
using MathNet.Numerics.LinearAlgebra;

namespace DiffusionInversion;

public sealed record LinearOptions(string Method = "kaczmarz", double Regularization = 1e-3,
    int MaxIterations = 500, double Tolerance = 1e-8, uint Seed = 1,
    int BlockSize = 8, int InnerIterations = 15, double NoiseRadius = 0, int? Sparsity = null,
    bool Positive = true, double P = 1.0, double Epsilon = 1e-5);
public sealed record LinearResult(string Method, double[,] Coefficients, double[,] Prediction,
    double[,] Residual, double Objective, bool Converged, int Iterations,
    Dictionary<string, object>[] Columns, double Seconds, bool TruthUsed = false);
