using System.Numerics;
namespace DiffusionInversion;

/// <summary>Exponential-sum model fitted by AAA and a matrix pencil.</summary>
/// <param name="Representation">Model representation; defaults to a complex exponential sum.</param>
public sealed record EspiraResult(Complex[] Poles, Complex[] Coefficients, Complex[] Prediction, Complex[] Residual,
    int[] SupportIndices, double[] AaaErrors, double[] PencilSingularValues, int RequestedRank, double Seconds,
    double[] Diffusion, double[] Masses, bool[] PhysicalMask, string PhysicalStatus,
    string Representation = "complex_exponential_sum");
