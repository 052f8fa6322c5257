/*
 * Fits coefficient grids to 2D data through two separable kernels, and reads and writes the JSON,
 * numeric-list and spectrum-series formats around such fits. Mupen.Fit flattens the problem
 * column-major and, unless given a start, seeds a nonnegative one by projected gradient. It then
 * alternates between re-estimating local smoothness weights and an L1 level from the current grid,
 * and running an accelerated soft-threshold solver with those fixed. PlssWeighted rescales
 * dictionary columns, hands the shifted problem to LinearEngines and maps the answer back.
 * PortableIo parses inputs, serializes results and stacks compatible 1D spectra into one matrix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using MathNet.Numerics.LinearAlgebra;

namespace DiffusionInversion;

/// <summary>
/// Minimises ½‖Ax−y‖² + ½Σw(Lm x)² + λ‖x‖₁ over an nx×ny grid, with w and λ recomputed from the
/// iterate on each outer pass.
/// </summary>
public static class Mupen
{
	private static readonly MatrixBuilder<double> M = Matrix<double>.Build;
	private static readonly VectorBuilder<double> V = Vector<double>.Build;
	/// <summary>
	/// Eps is double machine epsilon and Tiny the smallest normal double; they guard ratios and
	/// divisions below.
	/// </summary>
	private const double Eps = 2.220446049250313e-16, Tiny = 2.2250738585072014e-308;
	public static MupenResult Fit(double[,] columnKernel, double[,] rowKernel, double[,] data, MupenOptions? options = null, double[,]? initial = null)
	{
		var o = options ?? new MupenOptions(); var sw = System.Diagnostics.Stopwatch.StartNew();
		var (kc, s) = Structured.Inputs(columnKernel, data);
		var kr = M.DenseOfArray(rowKernel); int nx = kc.ColumnCount, ny = kr.ColumnCount, n = nx * ny;
		if (nx < 2 || ny < 2 || kr.RowCount != s.ColumnCount || kr.Enumerate().Any(v => !double.IsFinite(v))) throw new ArgumentException("Invalid MUPEN kernels");
		if (o.OuterIterations < 1 || o.InnerIterations < 1 || o.InitialIterations < 1 || new[] { o.Tolerance, o.InnerTolerance, o.InitialTolerance, o.Beta0, o.BetaP, o.BetaC, o.Beta00, o.Weight }.Any(v => !double.IsFinite(v)) || Math.Min(o.Tolerance, Math.Min(o.InnerTolerance, Math.Min(o.InitialTolerance, o.Beta0))) <= 0 || Math.Min(o.BetaP, Math.Min(o.BetaC, o.Beta00)) < 0 || !new[] { "legacy", "adjoint" }.Contains(o.Policy)) throw new ArgumentException("Invalid MUPEN options");
		// Entry (i,j) is kc[i mod m, j mod nx]·kr[i div m, j div nx] with m = kc rows, i.e. the
		// Kronecker product kr⊗kc, so A·vec(X) = vec(kc·X·krᵀ) with column-major vec.
		var A = M.Dense(kc.RowCount * kr.RowCount, n, (i, j) => kc[i % kc.RowCount, j % nx] * kr[i / kc.RowCount, j / nx]);
		var y = V.Dense(s.RowCount * s.ColumnCount, i => s[i % s.RowCount, i / s.RowCount]);
		var dxm = M.Dense(n, n); var dym = M.Dense(n, n); var Lm = M.Dense(n, n);
		// Node i = xx + yy·nx. dxm and dym are forward differences with −1 on every diagonal, so a
		// last node on an axis yields −x there; Lm is the symmetric 5-point graph Laplacian whose
		// diagonal is minus the neighbour count (−2 at a corner, −4 inside).
		for (int yy = 0; yy < ny; yy++) for (int xx = 0; xx < nx; xx++) { int i = xx + yy * nx; dxm[i, i] = -1; dym[i, i] = -1; if (xx + 1 < nx) dxm[i, i + 1] = 1; if (yy + 1 < ny) dym[i, i + nx] = 1; if (xx > 0) { Lm[i, i - 1] = 1; Lm[i, i] -= 1; } if (xx + 1 < nx) { Lm[i, i + 1] = 1; Lm[i, i] -= 1; } if (yy > 0) { Lm[i, i - nx] = 1; Lm[i, i] -= 1; } if (yy + 1 < ny) { Lm[i, i + nx] = 1; Lm[i, i] -= 1; } }
		Vector<double> x = V.Dense(n); var history = new List<double>();
		if (initial != null) { if (initial.GetLength(0) != nx || initial.GetLength(1) != ny || initial.Cast<double>().Any(v => !double.IsFinite(v))) throw new ArgumentException("Invalid initial matrix"); x = V.Dense(n, i => initial[i % nx, i / nx]); }
		else
		{
			// Projected gradient from zero, with exact line search along each projected step and
			// alternating Barzilai–Borwein lengths.
			var g = A.TransposeThisAndMultiply(A * x - y); double step = 1, old = y.L2Norm();
			// At least one pass runs even when InitialIterations is 1.
			for (int k = 1; k < Math.Max(2, o.InitialIterations); k++)
			{
				// Projects onto x ≥ 0 and subtracts x, so x + a·step2 stays nonnegative for a
				// between 0 and 1.
				var step2 = (x - step * g).Map(v => Math.Max(0, v)) - x;
				var Adx = A.TransposeThisAndMultiply(A * step2);
				double denom = step2.DotProduct(Adx);
				bool valid = Adx.L2Norm() > Eps * step2.L2Norm() && denom > 0;
				// a minimises the quadratic along step2, capped at 1; degenerate curvature falls
				// back to the full step.
				double a = valid ? Math.Min(-g.DotProduct(step2) / denom, 1.0) : 1.0;
				// The gradient of a quadratic changes by AᵀA·Δ, so g is updated without a new
				// product. Three passes use the step2·Adx/Adx·Adx length, then three use
				// step2·step2/step2·Adx, clamped to [1e-10, 1e10].
				x += a * step2; g += a * Adx; step = valid ? Math.Clamp(k % 6 < 3 ? denom / Adx.DotProduct(Adx) : step2.DotProduct(step2) / denom, 1e-10, 1e10) : 1e10;
				double r = (A * x - y).L2Norm(); history.Add(r); if (Math.Abs(r - old) < o.InitialTolerance) break; old = r;
			}
		}
		// Zeroes the first three and last four nodes on each axis.
		if (o.BorderFilter) { if (Math.Min(nx, ny) < 7) throw new ArgumentException("Border filter requires 7 nodes per axis"); for (int yy = 0; yy < ny; yy++) for (int xx = 0; xx < nx; xx++) if (xx < 3 || xx >= nx - 4 || yy < 3 || yy >= ny - 4) x[xx + yy * nx] = 0; }
		// A Weight in [0,1] splits between the L1 level (w1) and the smoothness weights (w2);
		// otherwise both are 1. MathNet's matrix L2Norm is the spectral norm, so l0 = ‖A‖₂², the
		// Lipschitz constant of the data gradient.
		double w1 = o.Weight is >= 0 and <= 1 ? o.Weight : 1, w2 = o.Weight is >= 0 and <= 1 ? 1 - o.Weight : 1; double l0 = Math.Pow(kc.L2Norm() * kr.L2Norm(), 2), lambda = 0;
		// Maximum over the 3×3 neighbourhood clipped at grid edges, floored at 0.
		Vector<double> MaxAdjacent(Vector<double> values) => V.Dense(n, idx => { int cx = idx % nx, cy = idx / nx; double best = 0; for (int ix = Math.Max(0, cx - 1); ix <= Math.Min(nx - 1, cx + 1); ix++) for (int iy = Math.Max(0, cy - 1); iy <= Math.Min(ny - 1, cy + 1); iy++) best = Math.Max(best, values[ix + iy * nx]); return best; });
		Vector<double> weights = V.Dense(n); var iterations = new List<object>(); string stop = "outer_iteration_limit";
		for (int outer = 1; outer <= o.OuterIterations; outer++)
		{
			double variance = Math.Pow((A * x - y).L2Norm(), 2), l1 = x.L1Norm();
			if (variance == 0) { stop = "exact_initial_or_outer_fit"; break; }
			if (l1 == 0) { stop = "undefined_l1_weight_zero_iterate"; break; }
			var curv = MaxAdjacent((Lm * x).Map(Math.Abs));
			var dx = dxm * x; var dy = dym * x; var slope = MaxAdjacent(V.Dense(n, i => Math.Sqrt(dx[i] * dx[i] + dy[i] * dy[i])));
			// With zero local slope and curvature a node gets w2/Beta0; steeper or more curved
			// neighbourhoods get smaller weights and are smoothed less. nn is the data count plus
			// one.
			int nn = y.Count + 1; weights = V.Dense(n, i => w2 * variance / (nn * (o.Beta0 * variance / nn + o.Beta00 * o.BetaP * slope[i] * slope[i] + o.Beta00 * o.BetaC * curv[i] * curv[i])));
			// Each Lm row has absolute sum at most 8, so ‖Lm‖₂ ≤ 8 and the penalty adds at most
			// 64·max w to the Lipschitz bound L. z keeps the outer starting iterate.
			lambda = w1 * variance / l1; var sqrtw = weights.Map(Math.Sqrt); double L = l0 + 64 * weights.Maximum(); var z = x.Clone(); var extrapolated = x.Clone(); double t = 1, innerOld = 1e10; double fistastaLike = double.NaN, innerObjective = double.NaN; var innerHistory = new List<double>();
			if (L == 0) { stop = "zero_operator"; break; }
			for (int inner = 1; inner <= o.InnerIterations; inner++)
			{
				// "adjoint" returns the exact smooth gradient Aᵀ(Ap−y) + LmᵀW·Lm p; "legacy"
				// applies √W on both sides of Lm instead, which matches it when weights are
				// uniform.
				var prior = x.Clone(); Vector<double> Fgrad(Vector<double> p) { var w = sqrtw.PointwiseMultiply(Lm * p); return A.TransposeThisAndMultiply(A * p - y) + (o.Policy == "legacy" ? sqrtw.PointwiseMultiply(Lm * w) : Lm.TransposeThisAndMultiply(sqrtw.PointwiseMultiply(w))); }
				// FISTA step: gradient step 1/L at the extrapolated point, soft threshold λ/L,
				// then t ← (1+√(1+4t²))/2; from t = 1 the first momentum is zero and t becomes
				// about 1.618.
				var fg = Fgrad(extrapolated); var candidate = extrapolated - fg / L; x = candidate.Map(v => Math.Sign(v) * Math.Max(Math.Abs(v) - lambda / L, 0)); double tnext = 0.5 * (1 + Math.Sqrt(1 + 4 * t * t)); extrapolated = x + ((t - 1) / tnext) * (x - prior); t = tnext;
				// The legacy policy monitors 1.5·quad + 0.5·λ‖x‖₁ instead of the objective; change
				// is relative to the previous value, starting from 1e10.
				var Lt = Lm * x; double quad = Math.Pow((A * x - y).L2Norm(), 2) + weights.DotProduct(Lt.PointwiseMultiply(Lt)); fistastaLike = 0.5 * quad + lambda * x.L1Norm(); innerObjective = o.Policy == "legacy" ? 1.5 * quad + 0.5 * lambda * x.L1Norm() : fistastaLike; double change = Math.Abs(innerObjective - innerOld) / Math.Max(Math.Abs(innerOld), Tiny); innerHistory.Add(innerObjective); innerOld = innerObjective;
				// Ends the inner loop; the outer pass is still recorded before stopping.
				if (x.Any(v => !double.IsFinite(v))) { stop = "nonfinite_iterate"; break; }
				if (change <= o.InnerTolerance) break;
			}
			// hz is the relative change over the whole outer pass. dune is ‖x − prox_λ(x −
			// ∇f(x))‖∞ with unit step, zero at a stationary point of the current weighted problem.
			double hz = (x - z).L2Norm() / Math.Max(z.L2Norm(), Tiny); var optGrad = A.TransposeThisAndMultiply(A * x - y) + Lm.TransposeThisAndMultiply(weights.PointwiseMultiply(Lm * x)); double dune = (x - (x - optGrad).Map(v => Math.Sign(v) * Math.Max(Math.Abs(v) - lambda, 0))).InfinityNorm();
			iterations.Add(new { outer, objective = fistastaLike, innerObjective = innerOld, stationarity = hz, dune, lambda, innerHistory = innerHistory.ToArray() });
			if (stop == "nonfinite_iterate") break; if (hz <= o.Tolerance) { stop = "outer_iterate_stable"; break; }
		}
		// Reshapes column-major back to [xx, yy]; kc·X·krᵀ equals A·x reshaped.
		var output = M.Dense(nx, ny, (xx, yy) => x[xx + yy * nx]); var p = kc * output * kr.Transpose();
		return new MupenResult(output.ToArray(), p.ToArray(), (p - s).ToArray(), M.Dense(nx, ny, (i, j) => weights[i + j * nx]).ToArray(), lambda, iterations.ToArray(), history.ToArray(), stop, o.Policy, sw.Elapsed.TotalSeconds, false, "signed_grid_coefficients");
	}
}
public static class PlssWeighted
{
	public static LinearResult Fit(double[,] dictionary, double[,] data, double[,]? initial = null, int maxIterations = 500, double tolerance = 1e-6, bool useWeight = true)
	{
		var sw = System.Diagnostics.Stopwatch.StartNew();
		var (h0, d) = Structured.Inputs(dictionary, data); var h = h0; int p = h.RowCount, n = h.ColumnCount; var b0 = initial == null ? Matrix<double>.Build.Dense(n, d.ColumnCount) : Matrix<double>.Build.DenseOfArray(initial);
		if (b0.RowCount != n || b0.ColumnCount != d.ColumnCount || b0.Enumerate().Any(v => !double.IsFinite(v))) throw new ArgumentException("Invalid initial matrix");
		// With at most as many rows as columns, rw_j = √(‖h_j‖² + 1), else ‖h_j‖; a column with
		// squared norm 3 gives 2.
		var rw = Vector<double>.Build.Dense(n, j => useWeight ? Math.Sqrt(h.Column(j).DotProduct(h.Column(j)) + (p <= n ? 1 : 0)) : 1.0);
		if (useWeight && p <= n) { rw = rw.Map(v => Math.Min(v, 100000)); }
		// A zero weight gives inverse 0, so that coefficient stays at b0.
		var invw = rw.Map(v => v > 0 ? 1 / v : 0); var w = Matrix<double>.Build.DiagonalOfDiagonalVector(invw);
		// Solves for z′ with H·W against the leftover d − H·b0, then b = b0 + W·z′, since H·b =
		// H·b0 + (H·W)·z′.
		var eng = LinearEngines.Fit((h * w).ToArray(), (d - h * b0).ToArray(), new LinearOptions("plss_r", .001, maxIterations, tolerance, 1, 8, 15), null, null); var z = w * Matrix<double>.Build.DenseOfArray(eng.Coefficients); var b = b0 + z; var pred = h * b; foreach (var c in eng.Columns) { c["column_weights"] = rw.ToArray(); c["engine"] = "RW2 diagonal change of variables; guarded PLSS residual recurrence"; }
		// Replaces engine values with ones in the original variables; Objective is ½‖Hb−d‖²_F.
		return eng with { Method = "plss_rw2", Coefficients = b.ToArray(), Prediction = pred.ToArray(), Residual = (pred - d).ToArray(), Objective = .5 * Math.Pow((pred - d).FrobeniusNorm(), 2), Seconds = sw.Elapsed.TotalSeconds };
	}
}

#nullable disable
public static class PortableIo
{
	public static double[] Vector(JsonElement x) => x.EnumerateArray().Select(v => v.GetDouble()).ToArray();
	/// <summary>
	/// Rows must be nonempty and of equal length.
	/// </summary>
	public static double[,] Matrix(JsonElement x) { var rows = x.EnumerateArray().Select(Vector).ToArray(); if (rows.Length == 0 || rows.Any(r => r.Length != rows[0].Length)) throw new ArgumentException("Rectangular nonempty matrix required"); var r = new double[rows.Length, rows[0].Length]; for (int i = 0; i < rows.Length; i++) for (int j = 0; j < rows[0].Length; j++) r[i, j] = rows[i][j]; return r; }
	public static double[][] Jagged(double[,] x) => Enumerable.Range(0, x.GetLength(0)).Select(i => Enumerable.Range(0, x.GetLength(1)).Select(j => x[i, j]).ToArray()).ToArray();
	/// <summary>
	/// sigma as an array fills sv with sc left at 1, as a number sets sc; absent, sc is 1 and sv
	/// null. An absent or null covariance gives null.
	/// </summary>
	public static DiffusionProblem ReadProblem(string path) { using var doc = JsonDocument.Parse(File.ReadAllText(path)); var r = doc.RootElement; if (r.GetProperty("b_unit").GetString() != "s/m2" || r.GetProperty("orientation").GetString() != "acquisitions_by_windows") throw new ArgumentException("Explicit SI b unit and orientation required"); double sc = 1.0; double[] sv = null; if (r.TryGetProperty("sigma", out var s)) { if (s.ValueKind == JsonValueKind.Array) sv = Vector(s); else sc = s.GetDouble(); } return new DiffusionProblem(Vector(r.GetProperty("b")), Matrix(r.GetProperty("y")), sc, sv, r.TryGetProperty("covariance", out var c) && c.ValueKind != JsonValueKind.Null ? Matrix(c) : null); }
	/// <summary>
	/// Converts 2D arrays to jagged ones, since System.Text.Json cannot serialize rectangular
	/// arrays.
	/// </summary>
	public static object ResultObject(FitResult r) => new { r.Method, r.Diffusion, masses = Jagged(r.Masses), prediction = Jagged(r.Prediction), residual = Jagged(r.Residual), r.Objective, r.Converged, r.Iterations, r.Representation, r.Diagnostics };
	public static void WriteResult(string path, FitResult result) => File.WriteAllText(path, JsonSerializer.Serialize(ResultObject(result), new JsonSerializerOptions { WriteIndented = true }));
	/// <summary>
	/// Text after "$$" or "#" is dropped and a D exponent is read as E, so "1.5D-3" gives 0.0015; a
	/// bad or nonfinite token, or no numbers at all, throws.
	/// </summary>
	public static double[] ReadNumericList(string path) { var xs = new List<double>(); foreach (var line0 in File.ReadLines(path)) { var line = Regex.Split(line0, "\\$\\$|#")[0].Trim(); if (line.Length == 0) continue; foreach (var t in Regex.Split(line, "\\s+")) if (!double.TryParse(t.Replace('D', 'E').Replace('d', 'e'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !double.IsFinite(v)) throw new InvalidDataException("Non-numeric gradient list"); else xs.Add(v); } return xs.Count > 0 ? xs.ToArray() : throw new InvalidDataException("Empty list"); }
	/// <summary>
	/// Every spectrum must have one row and a ppm axis matching the first within 1e-10; rows are
	/// stacked in path order, with metadata and directory from the first path.
	/// </summary>
	public static BrukerSpectrum LoadSeries(BrukerSeries group, int procno = 1, bool allowAmbiguous = false) { if (group.Ambiguities.Length > 0 && !allowAmbiguous) throw new InvalidDataException("Resolve ambiguous series or provide explicit manifest"); var specs = group.Paths.Select(p => Bruker.ReadProcessed(p, procno)).ToArray(); if (specs.Length == 0) throw new ArgumentException("Empty series"); var ppm = specs[0].Ppm; var data = new double[specs.Length, ppm.Length]; for (int i = 0; i < specs.Length; i++) { var s = specs[i]; if (s.Data.GetLength(0) != 1 || s.Ppm.Length != ppm.Length || s.Ppm.Zip(ppm).Any(t => Math.Abs(t.First - t.Second) > 1e-10)) throw new InvalidDataException("Incompatible 1D spectra"); for (int j = 0; j < ppm.Length; j++) data[i, j] = s.Data[0, j]; } return new BrukerSpectrum(data, ppm, specs[0].Acquisition, specs[0].Processing, Path.GetDirectoryName(group.Paths[0])); }
}
#nullable restore

/// <summary>
/// Pairs complex spectrum samples with their ppm axis and a string-keyed history.
/// </summary>
public sealed record ProcessedRaw(System.Numerics.Complex[,] Data, double[] Ppm, Dictionary<string, object> History);
