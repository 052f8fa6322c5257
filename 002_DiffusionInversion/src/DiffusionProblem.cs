/*
 * Integrate turns spectra sampled on a ppm axis into one signed integral per window, using a
 * trapezoid weight matrix that can be adjusted so a straight line fitted to baseline points
 * contributes nothing. DiffusionProblem holds b-values and a matrix of such integrals, with one
 * row per acquisition and one column per window, and checks shapes and finiteness when it is
 * built. Whiten applies its noise model, either a full covariance or per-acquisition sigmas, to a
 * kernel and to Y together. FitResult carries a fit's outputs and diagnostics.
 */
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.LinearAlgebra;
using Complex = System.Numerics.Complex;
namespace DiffusionInversion;

public static partial class Processing
{
    public static WindowIntegrals Integrate(double[,] data, double[] ppm, double[,] windows, double[,]? baselineWindows = null)
    {
        int P = ppm.Length, W = windows.GetLength(0);
        if (data.GetLength(1) != P || windows.GetLength(1) != 2 || P < 2) throw new ArgumentException("Window dimensions");
        var weights = Matrix<double>.Build.Dense(W, P);
        for (int r = 0; r < W; r++)
        {
            // Window bounds may be given in either order, and both ends are included.
            double lo = Math.Min(windows[r, 0], windows[r, 1]), hi = Math.Max(windows[r, 0], windows[r, 1]);
            var ids = Enumerable.Range(0, P).Where(j => ppm[j] >= lo && ppm[j] <= hi).ToArray();
            if (ids.Length < 2) throw new ArgumentException("Window needs at least 2 points");
            // Each adjacent pair of points adds half its spacing to both of its points, which is
            // the trapezoid rule: for ppm 0, 1, 2 the weights are 0.5, 1, 0.5, which sum to the
            // width 2.
            for (int k = 0; k < ids.Length - 1; k++) { double h = Math.Abs(ppm[ids[k + 1]] - ppm[ids[k]]) / 2; weights[r, ids[k]] += h; weights[r, ids[k + 1]] += h; }
        }
        if (baselineWindows is not null)
        {
            // A point is a baseline point if it lies in any baseline window, even if it is also
            // inside an integration window.
            var ids = Enumerable.Range(0, P).Where(j => Enumerable.Range(0, baselineWindows.GetLength(0)).Any(r => ppm[j] >= Math.Min(baselineWindows[r, 0], baselineWindows[r, 1]) && ppm[j] <= Math.Max(baselineWindows[r, 0], baselineWindows[r, 1]))).ToArray();
            if (ids.Length < 3) throw new ArgumentException("Baseline requires >=3 explicit points");
            var design = Matrix<double>.Build.Dense(P, 2, (i, j) => j == 0 ? 1 : ppm[i]);
            var basis = Matrix<double>.Build.Dense(ids.Length, 2, (i, j) => design[ids[i], j]);
            // This maps each window's response to a line a+b·ppm onto the baseline points. If
            // those points span at least two distinct ppm values, subtracting it makes the weights
            // give zero for any straight line, so each integral is measured above the
            // least-squares line through the baseline points.
            var projectOut = weights * design * basis.PseudoInverse();
            for (int r = 0; r < W; r++) for (int k = 0; k < ids.Length; k++) weights[r, ids[k]] -= projectOut[r, k];
        }
        // The result has one row per data row and one column per window.
        return new((Matrix<double>.Build.DenseOfArray(data) * weights.Transpose()).ToArray(), weights.ToArray(), windows);
    }
}
public sealed class DiffusionProblem
{
    public double[] B { get; }
    public Matrix<double> Y { get; }
    public double[] Sigma { get; }
    public Matrix<double>? Covariance { get; }
    public bool BDisplayOnly { get; }
    public DiffusionProblem(double[] b, double[,] y, double sigma = 1, double[]? sigmaByAcquisition = null, double[,]? covariance = null)
        : this(b, y, sigma, sigmaByAcquisition, covariance, false) { }
    private DiffusionProblem(double[] b, double[,] y, double sigma, double[]? sigmaByAcquisition, double[,]? covariance, bool bDisplayOnly)
    {
        // A scalar sigma is expanded to one value per b-value, and b is cloned so that later edits
        // to the caller's array do not reach the problem.
        B = (double[])b.Clone(); Y = Matrix<double>.Build.DenseOfArray(y); Sigma = sigmaByAcquisition ?? Enumerable.Repeat(sigma, b.Length).ToArray(); BDisplayOnly = bDisplayOnly;
        // Operator-built problems skip the check for two distinct b-values, because there B is
        // only used for display.
        if (b.Length < 2 || Y.RowCount != b.Length || Y.ColumnCount < 1 || b.Any(x => !double.IsFinite(x) || x < 0) || (!bDisplayOnly && b.Distinct().Count() < 2) || Y.Enumerate().Any(x => !double.IsFinite(x))) throw new ArgumentException("Expected finite b[n] >=0 and signed y[n,windows]");
        if (covariance is not null)
        {
            Covariance = Matrix<double>.Build.DenseOfArray(covariance);
            // The symmetry tolerance scales with the matrix norm, so rounding asymmetry in large
            // entries is still accepted.
            if (Covariance.Enumerate().Any(v => !double.IsFinite(v)) || Covariance.RowCount != b.Length || Covariance.ColumnCount != b.Length || (Covariance - Covariance.Transpose()).FrobeniusNorm() > 1e-10 * Math.Max(1, Covariance.FrobeniusNorm())) throw new ArgumentException("Shared acquisition covariance must be finite symmetric n by n");
            // The factor is discarded here, but computing it makes a covariance that cannot be
            // Cholesky-factored fail at construction instead of in Whiten.
            Covariance.Cholesky();
        }
        else if (Sigma.Length != b.Length || Sigma.Any(x => !double.IsFinite(x) || x <= 0)) throw new ArgumentException("Positive scalar or acquisition sigma required");
    }
    /// <summary>
    /// This runs the same checks as the public constructor, except that b-values may all be equal.
    /// </summary>
    public static DiffusionProblem FromOperator(double[] displayB, double[,] y, double sigma = 1, double[]? sigmaByAcquisition = null, double[,]? covariance = null) => new(displayB, y, sigma, sigmaByAcquisition, covariance, true);
    /// <summary>
    /// With C = L·Lᵀ, solving L·X = k and L·X = Y gives copies whose squared residual norm equals
    /// rᵀC⁻¹r. Without C, row i is divided by Sigma[i], so sigma 2 weights squared residuals by a
    /// quarter. The factorization is recomputed on each call.
    /// </summary>
    internal (Matrix<double> K, Matrix<double> Y) Whiten(Matrix<double> k)
    {
        if (Covariance is not null)
        {
            var factor = Covariance.Cholesky().Factor;
            return (factor.Solve(k), factor.Solve(Y));
        }
        return (Matrix<double>.Build.Dense(k.RowCount, k.ColumnCount, (i, j) => k[i, j] / Sigma[i]), Matrix<double>.Build.Dense(Y.RowCount, Y.ColumnCount, (i, j) => Y[i, j] / Sigma[i]));
    }
}
public sealed record FitResult(string Method, double[] Diffusion, double[,] Masses, double[,] Prediction, double[,] Residual, double Objective, bool Converged, int Iterations, Dictionary<string, object> Diagnostics, string Representation = "atoms");
