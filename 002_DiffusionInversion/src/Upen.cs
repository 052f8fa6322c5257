/*
 * Recovers a nonnegative two-dimensional coefficient grid C so that columnKernel * C * rowKernel^T
 * matches the data, with a Laplacian penalty whose weight is set separately at each grid point.
 * Fit flattens the grid column-major, with the x index fastest, and builds the Kronecker system
 * matrix and the finite-difference operators. It then runs an unregularized projected-gradient
 * NNLS pass whose residual gives a noise variance and the compliance floor. Each outer iteration
 * solves a stacked NNLS through Solvers.Nnls with the current weights, then recomputes the weights
 * from the new solution's local slope and curvature. The local functions capture n, nx, ny,
 * compliance and the options from Fit, so Weights can only run once compliance is set.
 */
namespace DiffusionInversion;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

/// <summary>User options for the two-dimensional UPEN algorithm.</summary>
public sealed record UpenOptions(
    int OuterIterations = 20,
    double Tolerance = 1e-05,
    double Beta0 = 1d,
    double BetaP = 1d,
    double BetaC = 1d,
    int InitialIterations = 100,
    double InitialTolerance = 1e-08);

/// <summary>Result of the UPEN2D deconvolution.</summary>
public sealed record UpenResult(
    double[,] Coefficients,
    double[,] Prediction,
    double[,] Residual,
    double[,] WeightsNext,
    double[,] WeightsUsed,
    double InitialVariance,
    double Compliance,
    double[] InitialTrace,
    object[] History,
    string Status,
    bool Converged,
    int Iterations,
    double Seconds,
    string Engine = "UPEN2D weights; dense NNLS inner; no SVD truncation",
    bool TruthUsed = false);

/// <summary>Column-major UPEN2D deconvolution sharing the canonical Solvers.Nnls machinery.</summary>
public static class Upen
{
    static readonly MatrixBuilder<double> M = Matrix<double>.Build;
    static readonly VectorBuilder<double> V = Vector<double>.Build;

    /// <summary>Fits K_signal * C * K_relax^T to data using UPEN2D adaptive edge-preserving regularization.</summary>
    public static UpenResult Fit(double[,] columnKernel, double[,] rowKernel, double[,] data, UpenOptions? options = null)
    {
        var o = options ?? new(); var sw = Stopwatch.StartNew();
        var kc = M.DenseOfArray(columnKernel); int nx = kc.ColumnCount;
        var kr = M.DenseOfArray(rowKernel); int ny = kr.ColumnCount;
        var s = M.DenseOfArray(data); int n = nx * ny;
        // Each grid axis needs at least two points, data rows must match columnKernel rows, data
        // columns must match rowKernel rows, and any NaN or infinity rejects the call.
        if (nx < 2 || ny < 2 || kc.RowCount < 1 || kr.RowCount < 1 || s.RowCount != kc.RowCount || s.ColumnCount != kr.RowCount ||
            kc.Enumerate().Concat(kr.Enumerate()).Concat(s.Enumerate()).Any(v => !double.IsFinite(v)))
            throw new ArgumentException("Invalid UPEN kernels/data");
        // Beta0 and both tolerances must be strictly positive, so compliance is positive whenever
        // the variance is; BetaP or BetaC may be zero to drop the slope or curvature term.
        if (o.OuterIterations < 1 || o.InitialIterations < 1 ||
            new[] { o.Tolerance, o.Beta0, o.BetaP, o.BetaC, o.InitialTolerance }.Any(v => !double.IsFinite(v)) ||
            o.Tolerance <= 0 || o.Beta0 <= 0 || o.InitialTolerance <= 0 || o.BetaP < 0 || o.BetaC < 0)
            throw new ArgumentException("Invalid UPEN options");

        // Row i pairs kc row i % m with kr row i / m, and column j pairs x index j % nx with y
        // index j / nx, so a * vec(C) equals vec(kc * C * kr^T); with 3 kc rows and nx 4, a[7,5] =
        // kc[1,1] * kr[2,1].
        var a = M.Dense(kc.RowCount * kr.RowCount, n, (i, j) => kc[i % kc.RowCount, j % nx] * kr[i / kc.RowCount, j / nx]);
        var y = V.Dense(s.RowCount * s.ColumnCount, i => s[i % s.RowCount, i / s.RowCount]);
        // gx and gy are forward differences that keep only the -1 on the last row or column; lap
        // is the five-point Laplacian whose diagonal counts only existing neighbours, so edge
        // cells use fewer terms.
        var gx = M.Dense(n, n); var gy = M.Dense(n, n); var lap = M.Dense(n, n);
        for (int iy = 0; iy < ny; iy++) for (int ix = 0; ix < nx; ix++)
        {
            int q = ix + iy * nx; gx[q, q] = -1; gy[q, q] = -1;
            if (ix + 1 < nx) gx[q, q + 1] = 1;
            if (iy + 1 < ny) gy[q, q + nx] = 1;
            if (ix > 0) { lap[q, q - 1] = 1; lap[q, q]--; }
            if (ix + 1 < nx) { lap[q, q + 1] = 1; lap[q, q]--; }
            if (iy > 0) { lap[q, q - nx] = 1; lap[q, q]--; }
            if (iy + 1 < ny) { lap[q, q + nx] = 1; lap[q, q]--; }
        }

        // First UPEN pass: projected-gradient NNLS iteration with an adaptive step length.
        Vector<double> C = V.Dense(n), U = a.TransposeThisAndMultiply(a * C - y);
        double gam = 1, prev = y.L2Norm(); var initialResiduals = new List<double>();
        for (int k = 1; k <= o.InitialIterations; k++)
        {
            // v runs from C to the projection of C - gam*U onto the nonnegative orthant, where U
            // holds the gradient a^T(aC - y).
            var v = ((C - gam * U).Map(x => Math.Max(0, x), Zeros.Include) - C);
            var av = a.TransposeThisAndMultiply(a * v);
            double den = v.DotProduct(av), wa = av.L2Norm();
            // The step counts as moving only if a^T a v is not negligible at machine-epsilon scale
            // relative to v and the curvature den is positive; otherwise the full step is taken.
            bool moving = wa > 2.220446049250313e-16 * v.L2Norm() && den > 0;
            double alpha = moving ? Math.Min(-U.DotProduct(v) / den, 1) : 1;
            // The gradient is linear in C, so adding alpha * a^T a v keeps U equal to a^T(aC - y)
            // without recomputing it from y.
            C += alpha * v; U += alpha * av;
            var r = a * C - y; double cur = r.L2Norm();
            // Step length alternates in blocks of three: k % 6 = 0, 1, 2 uses v^T H v / |Hv|^2 and
            // 3, 4, 5 uses v^T v / v^T H v with H = a^T a, clamped to [1e-10, 1e10].
            gam = moving ? Math.Clamp(k % 6 < 3 ? den / av.DotProduct(av) : v.DotProduct(v) / den, 1e-10, 1e10) : 1e10;
            initialResiduals.Add(cur); if (Math.Abs(cur - prev) < o.InitialTolerance) break; prev = cur;
        }

        // UPEN2D init2: compliance from the mean squared initial residual.
        var initialResidual = a * C - y;
        // Example: a squared residual sum of 0.5 over 50 data points gives variance 0.01, and with
        // Beta0 = 1 the compliance is 0.01.
        double variance = initialResidual.DotProduct(initialResidual) / y.Count;
        double compliance = o.Beta0 * variance;
        var history = new List<object>();
        var status = "outer_iteration_limit";
        Vector<double> prevC = V.Dense(n), w = V.Dense(n), wPrevious = w.Clone();
        // An exact initial fit skips the weighting, so w and wPrevious stay zero, History is empty
        // and Converged is false.
        if (variance == 0) status = "degenerate_exact_initializer";
        else
        {
            w = Weights(C, variance);
            for (int iter = 1; iter <= o.OuterIterations; iter++)
            {
            prevC = C;
            wPrevious = w;
            // Stacking sqrt(w) * lap under a, with zeros appended to b, makes NNLS minimize |aC -
            // y|^2 + sum of w_i (lap C)_i^2.
            var A = M.Dense(a.RowCount + n, n, (i, j) => i < a.RowCount ? a[i, j] : Math.Sqrt(w[i - a.RowCount]) * lap[i - a.RowCount, j]);
            var b = V.Dense(y.Count + n, i => i < y.Count ? y[i] : 0);
            C = Solvers.Nnls(A, M.Dense(b.Count, 1, (i, _) => b[i])).Column(0);

            var residual = a * C - y;
            var roughness = lap * C;
            // U is the gradient under the weights just used; MaxInnerUpdate is the infinity norm
            // of C minus the projection of C - U, which is zero at a KKT point.
            U = a.TransposeThisAndMultiply(residual) + lap.TransposeThisAndMultiply(wPrevious.PointwiseMultiply(roughness));
            double objective = .5 * residual.DotProduct(residual) + .5 * wPrevious.DotProduct(roughness.PointwiseMultiply(roughness));
            // Relative change of the solution (reported as WeightChange); the floor avoids dividing
            // by zero when C is all zero.
            double solutionChange = (C - prevC).L2Norm() / Math.Max(C.L2Norm(), double.Epsilon);
            // The new weights use the current residual variance, drive the next solve and are
            // returned as WeightsNext.
            w = Weights(C, residual.DotProduct(residual) / y.Count);
            history.Add(new { Iteration = iter, Objective = objective, Residual = residual.L2Norm(), WeightChange = solutionChange,
                MaxInnerUpdate = (C - (C - U).Map(v => Math.Max(0, v), Zeros.Include)).InfinityNorm(), MinWeight = wPrevious.Minimum(), MaxWeight = wPrevious.Maximum() });
            // Only this exit sets Converged; running out of OuterIterations leaves the status
            // outer_iteration_limit.
            if (solutionChange <= o.Tolerance) { status = "outer_iterate_stable"; break; }
            }
        }
        // smooth is the prediction in matrix form, equal to a * C reshaped, and the residual is
        // prediction minus data.
        var surface = Grid(C); var smooth = kc * surface * kr.Transpose();
        return new(surface.ToArray(), smooth.ToArray(), (smooth - s).ToArray(), Grid(w).ToArray(), Grid(wPrevious).ToArray(), variance, compliance, initialResiduals.ToArray(), history.ToArray(),
            status, status == "outer_iterate_stable", history.Count, sw.Elapsed.TotalSeconds);

        Vector<double> MaxAdjacent(Vector<double> q)
            => V.Dense(n, idx => { int ix = idx % nx, iy = idx / nx; double m = 0;
                // The 3x3 window is clipped at the edges; starting the maximum at 0 is sound
                // because every input is nonnegative.
                for (int jx = Math.Max(0, ix - 1); jx <= Math.Min(nx - 1, ix + 1); jx++) for (int jy = Math.Max(0, iy - 1); jy <= Math.Min(ny - 1, iy + 1); jy++) m = Math.Max(m, q[jx + jy * nx]);
                return m; });

        Vector<double> Weights(Vector<double> v, double varNow)
        {
            var curvature = MaxAdjacent((lap * v).Map(Math.Abs, Zeros.Include));
            var dx = gx * v; var dy = gy * v;
            var slope = MaxAdjacent(V.Dense(n, i => Math.Sqrt(dx[i] * dx[i] + dy[i] * dy[i])));
            // Example: with compliance 0.01 and varNow 0.01, a flat cell gets w = 1, while
            // curvature 0.3 with BetaC 1 gives 0.01 / 0.1 = 0.1, easing smoothing near sharp
            // features.
            return V.Dense(n, i => varNow / (compliance + o.BetaP * slope[i] * slope[i] + o.BetaC * curvature[i] * curvature[i]));
        }

        // Entry i + j * nx goes to row i, column j, so rows follow columnKernel's columns and
        // columns follow rowKernel's.
        Matrix<double> Grid(Vector<double> v) => M.Dense(nx, ny, (i, j) => v[i + j * nx]);
    }
}
