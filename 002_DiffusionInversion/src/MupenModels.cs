using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System.Text.Json;

namespace DiffusionInversion;

/// <summary>Options for a MUPEN run.</summary>
public sealed record MupenOptions(
    int OuterIterations = 20,
    int InnerIterations = 1000,
    int InitialIterations = 100,
    double Tolerance = 1e-5,
    double InnerTolerance = 1e-6,
    double InitialTolerance = 1e-8,
    double Beta0 = 1.0,
    double BetaP = 1.0,
    double BetaC = 1.0,
    double Beta00 = 1.0,
    double Weight = 0.5,
    string Policy = "legacy",
    bool BorderFilter = false);

/// <summary>Result of a MUPEN run.</summary>
public sealed record MupenResult(
    double[,] Coefficients,
    double[,] Prediction,
    double[,] Residual,
    double[,] WeightsUsed,
    double LambdaL1,
    object[] History,
    double[] InitialTrace,
    string Status,
    string Policy,
    double Seconds,
    bool Converged = false,
    string Representation = "signed_grid_coefficients");
