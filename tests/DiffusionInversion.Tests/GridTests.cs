using DiffusionInversion;
using MathNet.Numerics.LinearAlgebra;
using static DiffusionInversion.Tests.Fx;

namespace DiffusionInversion.Tests;

/// Grid inversion (Solvers) and discrete components (Components).
public class GridTests
{
    static readonly double[] B = Lin(0, 5e9, 10), Grid = [1e-10, 3e-10, 1e-9, 3e-9];
    static readonly double[,] Two = Decays(B, [3e-10, 1e-9], new double[,] { { 2, 1 }, { 1, 3 } });

    [Fact]
    public void KernelNnlsAndLogCellsHaveTheirClosedForms()
    {
        var k = Solvers.Kernel([0, 1e9], [1e-9]);
        Assert.Equal(Math.Exp(-1), k[1, 0], 14);
        var c = Solvers.Nnls(Solvers.Kernel(B, Grid), Matrix<double>.Build.DenseOfArray(Two));
        Assert.Equal(new[] { 0, 2.0, 1, 0 }, c.Column(0).Select(v => Math.Round(v, 6)));
        // At b = 0 every cell average of exp(-bD) is 1; a narrow cell tends to the point kernel.
        var cells = Solvers.LogCellKernel([0, 1e9], [1e-10, 1e-9, 1.0001e-9]);
        Assert.Equal(1, cells[0, 0], 12);
        Assert.Equal(Math.Exp(-1), cells[1, 1], 1e-4);
    }

    [Theory]
    [InlineData("nnls", 1e-6)]
    [InlineData("tikhonov", 1e-2)]
    [InlineData("curvature_reweighted", 1e-2)]
    [InlineData("brd", 1e-2)]
    [InlineData("pdhg_l1", 1e-2)]
    public void FitGridPutsMassOnTheTrueDiffusionNodes(string method, double tol)
    {
        var p = new DiffusionProblem(B, Two);
        var fit = Solvers.FitGrid(p, Grid, new GridOptions(method, Regularization: 1e-8));
        Assert.Equal(2, fit.Masses[1, 0], tol);
        Assert.Equal(3, fit.Masses[2, 1], tol);
        Assert.True(fit.Residual.Cast<double>().All(r => Math.Abs(r) < 1e-2));
        var cells = Solvers.FitGrid(p, Grid, new GridOptions(method), [5e-11, 2e-10, 5e-10, 2e-9, 5e-9]);
        Assert.Equal("uniform_log_cells", cells.Representation);
    }

    [Fact]
    public void FitGridRejectsBadGridsAndOptions()
    {
        var p = new DiffusionProblem(B, Two);
        Assert.Throws<ArgumentException>(() => Solvers.FitGrid(p, [1e-9, 1e-10]));
        Assert.Throws<ArgumentException>(() => Solvers.FitGrid(p, Grid, new GridOptions("magic")));
        Assert.Throws<ArgumentException>(() => Solvers.FitGrid(p, Grid, new GridOptions(Order: 3)));
        Assert.Throws<ArgumentException>(() => Solvers.FitGrid(p, Grid, new GridOptions("train")));
        Assert.Throws<ArgumentException>(() => Solvers.FitGrid(p, Grid, new GridOptions("palma")));
        Assert.Throws<ArgumentException>(() => Solvers.FitGrid(p, Grid, new GridOptions("brd", 0)));
        Assert.Throws<ArgumentException>(() => Solvers.FitGrid(p, Grid, null, [1e-10, 1e-9]));
        Assert.Throws<ArgumentException>(() => Solvers.Kernel([-1], [1e-9]));
        Assert.Throws<ArgumentException>(() => new DiffusionProblem([0, 1], new double[,] { { 1 }, { double.NaN } }));
        Assert.Throws<ArgumentException>(() => new DiffusionProblem([0, 1], new double[,] { { 1 }, { 1 } }, covariance: new double[,] { { 1, 2 }, { 0, 1 } }));
    }

    [Fact]
    public void FitVpAndSelectDiscreteRecoverTwoComponents()
    {
        var p = new DiffusionProblem(B, Two);
        var vp = Components.FitVp(p, new VpOptions(Components: 2));
        Rel(3e-10, vp.Diffusion[0], 1e-3);
        Rel(1e-9, vp.Diffusion[1], 1e-3);
        Assert.Equal(3, vp.Masses[1, 1], 1e-2);
        // With sigma 1e-3 the one-component misfit far outweighs the BIC cost of a second component.
        var sel = Components.SelectDiscrete(new DiffusionProblem(B, Two, 1e-3), 3, new VpOptions(Starts: 1));
        Assert.Equal(2, sel.Diffusion.Length);
    }

    [Fact]
    public void DecraAndMcrSeparateTwoDecays()
    {
        var p = new DiffusionProblem(B, Decays(B, [3e-10, 1e-9], new double[,] { { 2, 1, 0 }, { 1, 3, 2 } }));
        var d = Components.Decra(p);
        Rel(3e-10, d.Diffusion[0], 1e-8);
        Rel(1e-9, d.Diffusion[1], 1e-8);
        var m = Components.Mcr(p, 2, forceExponential: true);
        // Forced exponential decays: the first b step of each column gives back its D.
        var md = Enumerable.Range(0, 2).Select(j => -Math.Log(m.Decays[1, j] / m.Decays[0, j]) / B[1]).Order().ToArray();
        Rel(3e-10, md[0], 1e-3);
        Rel(1e-9, md[1], 1e-3);
    }

    [Fact]
    public void ComponentMethodsRejectTheirInvalidCases()
    {
        var p = new DiffusionProblem(B, Two);
        Assert.Throws<ArgumentException>(() => Components.FitVp(p, new VpOptions(Method: "magic")));
        Assert.Throws<ArgumentException>(() => Components.FitVp(p, new VpOptions(MinimumD: 1e-8, MaximumD: 1e-9)));
        Assert.Throws<ArgumentException>(() => Components.SelectDiscrete(p, 2, criterion: "dic"));
        Assert.Throws<ArgumentException>(() => Components.Decra(new DiffusionProblem([0, 1, 3], new double[,] { { 1 }, { 0.5 }, { 0.2 } }), 1));
        Assert.Throws<ArgumentException>(() => Components.Decra(p, 3)); // rank above the column count
        Assert.Throws<ArgumentException>(() => Components.Mcr(new DiffusionProblem(B, Two, 1, Lin(1, 2, 10))));
    }
}
