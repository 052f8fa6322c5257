using DiffusionInversion;
using static DiffusionInversion.Tests.Fx;

namespace DiffusionInversion.Tests;

/// Regularised inversions: UPEN, MUPEN, PLSS, the linear engines, structured and unmixing fits.
public class RegularisedTests
{
    // A well-conditioned dictionary (columns nearly orthogonal) and y = 2 a1 + a3.
    static readonly double[,] A = Dict(6, 5);
    static readonly double[] X = [0, 2, 0, 1, 0];
    static readonly double[,] Y = Mul(A, X);

    static double[,] Dict(int m, int n) { var a = new double[m, n]; for (int i = 0; i < m; i++) for (int j = 0; j < n; j++) a[i, j] = i == j ? 1 : 0.1 * ((i + 2 * j) % 3); return a; }
    static double[,] Mul(double[,] a, double[] x) { var y = new double[a.GetLength(0), 1]; for (int i = 0; i < y.Length; i++) for (int j = 0; j < x.Length; j++) y[i, 0] += a[i, j] * x[j]; return y; }
    static void Coef(double[,] c, double tol, params double[] x) { for (int j = 0; j < x.Length; j++) Assert.Equal(x[j], c[j, 0], tol); }

    /// 2-D relaxation data with one peak at node (1, 2): data = Kc C Kr^T.
    static (double[,] kc, double[,] kr, double[,] s) TwoD()
    {
        var kc = Solvers.Kernel(Lin(0, 4e9, 8), [1e-10, 5e-10, 2e-9, 8e-9]).ToArray();
        var kr = Solvers.Kernel(Lin(0, 2, 7), [0.1, 0.5, 2, 8]).ToArray();
        var s = new double[8, 7];
        for (int i = 0; i < 8; i++) for (int j = 0; j < 7; j++) s[i, j] = kc[i, 1] * kr[j, 2];
        return (kc, kr, s);
    }
    static (int, int) ArgMax(double[,] c) => Enumerable.Range(0, c.Length).Select(q => (q / c.GetLength(1), q % c.GetLength(1))).MaxBy(t => c[t.Item1, t.Item2]);

    [Fact]
    public void UpenAndMupenFindThePeakOfA2DMap()
    {
        var (kc, kr, s) = TwoD();
        var u = Upen.Fit(kc, kr, s);
        Assert.Equal((1, 2), ArgMax(u.Coefficients));
        Assert.True(u.Residual.Cast<double>().Max(Math.Abs) < 0.02);
        var m = Mupen.Fit(kc, kr, s);
        Assert.Equal((1, 2), ArgMax(m.Coefficients));
        Assert.True(m.Residual.Cast<double>().Max(Math.Abs) < 0.02);
        Assert.Throws<ArgumentException>(() => Upen.Fit(kc, kr, s, new UpenOptions(Beta0: 0)));
        Assert.Throws<ArgumentException>(() => Mupen.Fit(kc, kr, s, new MupenOptions(Policy: "other")));
        Assert.Throws<ArgumentException>(() => Mupen.Fit(kc, kr, s, new MupenOptions(BorderFilter: true))); // 4 nodes < 7
        Assert.Throws<ArgumentException>(() => Upen.Fit(kc, kr, new double[8, 6]));
    }

    [Theory]
    [InlineData("omp", 1e-9, 0)]
    [InlineData("plss_r", 1e-6, 0)]
    [InlineData("flint_fista", 1e-4, 1e-9)]
    [InlineData("l1_ls_nonnegative", 1e-3, 1e-6)]
    public void LinearEnginesRecoverASparseCombination(string method, double tol, double lambda)
    {
        var r = LinearEngines.Fit(A, Y, new LinearOptions(method, lambda, MaxIterations: 2000, NoiseRadius: 1e-9));
        Coef(r.Coefficients, tol, X);
        Assert.True(r.Converged);
    }

    [Fact]
    public void PlssWeightedSolvesAConsistentSystem()
    {
        var r = PlssWeighted.Fit(A, Y);
        Coef(r.Coefficients, 1e-6, X);
        Assert.Equal("plss_rw2", r.Method);
    }

    [Fact]
    public void LinearEnginesRejectInvalidOptions()
    {
        Assert.Throws<ArgumentException>(() => LinearEngines.Fit(A, Y, new LinearOptions("kaczmarz", 0)));
        Assert.Throws<ArgumentException>(() => LinearEngines.Fit(A, Y, new LinearOptions("magic")));
        Assert.Throws<ArgumentException>(() => LinearEngines.Fit(A, Y, new LinearOptions("omp", Sparsity: 6)));
        Assert.Throws<ArgumentException>(() => LinearEngines.Fit(A, Y, new LinearOptions("omp"), new double[5, 1]));
        Assert.Throws<ArgumentException>(() => LinearEngines.Fit(A, Y, new LinearOptions(MaxIterations: 1), rowOrders: new[,] { { 0, 0, 1, 2, 3, 4 } }));
        Assert.Throws<ArgumentException>(() => PlssWeighted.Fit(A, Y, new double[4, 1]));
    }

    [Fact]
    public void StructuredFitsSeparateOffsetAndSparsePart()
    {
        var y = Mul(A, X); for (int i = 0; i < 6; i++) y[i, 0] += 0.5;
        var r = Structured.Fit(A, y, new StructuredOptions("ilt_julia", Alpha: 1e-7));
        Coef(r.Coefficients, 1e-4, X);
        Assert.Equal(0.5, ((double[])r.Diagnostics["baseline"]!)[0], 1e-4);
        var t = Structured.TailoredNorm(A, Y, pValues: [1, 2], pinvCutoff: 0);
        Assert.Equal(new[] { 1.0, 2 }, t.Select(x => (double)x.Diagnostics["p"]!));
        foreach (var x in t) Assert.True(x.Residual.Cast<double>().Max(Math.Abs) < 1e-3);
        Assert.Throws<ArgumentException>(() => Structured.Fit(A, Y, new StructuredOptions("magic")));
        Assert.Throws<ArgumentException>(() => Structured.Fit(A, Y, new StructuredOptions(Mu: 0)));
        // PDHGM2's primal step starts from the last iterate, so it reaches the KKT point of 0.5 alpha ||Aw-y||^2 + sum(w).
        Assert.True(Structured.Fit(A, Y, new StructuredOptions("pdhgm2", Alpha: 1, Sigma: 1, Tau: 1, Tolerance: 1e-10)).Converged);
        Assert.Throws<ArgumentException>(() => Structured.Fit(A, Y, new StructuredOptions("pdhgm2", Sigma: 10, Tau: 1)));
        Assert.Throws<ArgumentException>(() => Structured.TailoredNorm(A, Y, pValues: [3]));
    }

    [Fact]
    public void UnmixingRecoversAbundancesThatSumToOne()
    {
        var e = new double[,] { { 1, 0 }, { 0, 1 }, { 0, 1 }, { 1, 1 } };
        var y = Mul(e, [0.3, 0.7]);
        Coef(Unmixing.Fit(e, y, new UnmixOptions("fcls", Tolerance: 1e-9)).Coefficients, 1e-6, 0.3, 0.7);
        Coef(Unmixing.Fit(e, y, new UnmixOptions("sunsal", 0, Positive: false)).Coefficients, 1e-9, 0.3, 0.7);
        Assert.Throws<ArgumentException>(() => Unmixing.Fit(e, y, new UnmixOptions("clsunsal", SumOne: true)));
        Assert.Throws<ArgumentException>(() => Unmixing.Fit(new double[4, 2], y));
    }
}
