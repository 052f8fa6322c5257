/*
 * Each test builds a synthetic signal or tensor whose answer is known: exponential sums, a two-way
 * FID, mixed sources, rank-one tensors, per-region decays, dictionary-built fibre signals or
 * harmonic series. It runs one inversion method on that input and checks that the known values
 * come back. Most tests then feed malformed arguments and require an ArgumentException. The
 * helpers Lin, Rel and Decays come from a static import.
 */
using System.Numerics;
using DiffusionInversion;
using static DiffusionInversion.Tests.Fx;

namespace DiffusionInversion.Tests;

/// Complex-signal, multivariate/tensor and diffusion-MRI methods.
public class SignalTests
{
    [Fact]
    public void EspiraFindsPolesAndDiffusionOfAnExponentialSum()
    {
        double[] b = Lin(0, 1.5e10, 16); // db = 1e9
        // The samples are 2·0.8^k + 0.5^k: pole 0.8 with mass 2 and pole 0.5 with mass 1. With a b
        // step of 1e9, D = −ln z / 1e9 gives ln 2 / 1e9 ≈ 6.93e-10 and −ln 0.8 / 1e9 ≈ 2.23e-10.
        var s = b.Select((x, k) => (Complex)(2 * Math.Pow(0.8, k) + Math.Pow(0.5, k))).ToArray();
        var r = Espira.Fit(s, 2, b);
        Assert.Equal("all_poles_admissible", r.PhysicalStatus);
        // The faster decay (pole 0.5, mass 1) is expected at index 0 and the slower one at index
        // 1, matching the order of Masses below.
        Rel(Math.Log(2) / 1e9, r.Diffusion[0], 1e-6);
        Rel(-Math.Log(0.8) / 1e9, r.Diffusion[1], 1e-6);
        Assert.Equal(1, r.Masses[0], 1e-6);
        Assert.Equal(2, r.Masses[1], 1e-6);
        // Five samples with order 2 and no b grid must be rejected.
        Assert.Throws<ArgumentException>(() => Espira.Fit(s[..5], 2));
        // Squaring the grid gives uneven steps (0, 1e18, 4e18, …), and such a grid must be
        // rejected.
        Assert.Throws<ArgumentException>(() => Espira.Fit(s, 2, b.Select((x, k) => x * x).ToArray()));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FdmRrtMapPeaksAtTheLineFrequencyAndDiffusion(bool windows)
    {
        double dwell = 1e-3, f = 100, d = 1e-9;
        double[] b = Lin(0, 3.5e9, 8), freq = Lin(0, 200, 11), diff = Lin(2e-10, 2e-9, 10);
        var fid = new Complex[64, 8];
        // One line at f = 100 Hz, sampled every 1 ms over 64 points, with each of the 8 b columns
        // scaled by exp(−b·1e-9).
        for (int t = 0; t < 64; t++) for (int k = 0; k < 8; k++) fid[t, k] = Complex.Exp(-2 * Math.PI * Complex.ImaginaryOne * f * dwell * t) * Math.Exp(-b[k] * d);
        // FDM diagonalises the pencil; its lines sit on exp(-i 2 pi f t) and exp(-b D).
        var r = windows ? FdmRrt.FitWindows(fid, b, dwell, freq, diff, method: "fdm") : FdmRrt.Fit(fid, b, dwell, freq, diff, method: "fdm");
        // The 11 × 10 map is flattened to q = 0..109, with q / 10 as the frequency index and q %
        // 10 as the diffusion index. Index 5 is 0 + 5·20 = 100 Hz and index 4 is 2e-10 + 4·2e-10 =
        // 1e-9.
        var (i, j) = Enumerable.Range(0, 110).Select(q => (q / 10, q % 10)).MaxBy(t => r.Display[t.Item1, t.Item2]);
        Assert.Equal((5, 4), (i, j)); // 100 Hz and 1e-9 m2/s on the axes
        // Like the rrt resolvent, the map is linear in the signal: twice the FID gives twice the map.
        var doubled = new Complex[64, 8];
        for (int t = 0; t < 64; t++) for (int k = 0; k < 8; k++) doubled[t, k] = 2 * fid[t, k];
        var twice = windows ? FdmRrt.FitWindows(doubled, b, dwell, freq, diff, method: "fdm") : FdmRrt.Fit(doubled, b, dwell, freq, diff, method: "fdm");
        Assert.Equal(2, twice.Display[5, 4] / r.Display[5, 4], 1e-6);
        // Seven b values against eight FID columns must throw.
        Assert.Throws<ArgumentException>(() => FdmRrt.Fit(fid, b[..7], dwell, freq, diff));
        // An axis that starts at −600 Hz, past the ±500 Hz Nyquist limit of a 1 ms dwell, must
        // throw.
        Assert.Throws<ArgumentException>(() => FdmRrt.Fit(fid, b, dwell, Lin(-600, 200, 11), diff));
        Assert.Throws<ArgumentException>(() => FdmRrt.FitWindows(fid, b, dwell, freq, diff, windowBasis: 3));
    }

    [Fact]
    public void FastIcaUnmixesTwoIndependentSources()
    {
        int n = 400;
        var s1 = Enumerable.Range(0, n).Select(t => Math.Sin(t * 0.13)).ToArray();
        // A square wave that flips sign every 37 samples, independent of the sine.
        var s2 = Enumerable.Range(0, n).Select(t => (t / 37) % 2 == 0 ? 1.0 : -1).ToArray();
        var x = new double[2, n];
        // Mixing matrix [[1, 0.6], [0.4, 1]]: both channels hold both sources.
        for (int t = 0; t < n; t++) { x[0, t] = s1[t] + 0.6 * s2[t]; x[1, t] = 0.4 * s1[t] + s2[t]; }
        var r = Multivariate.FastIca(x);
        // ICA returns sources only up to order, sign and scale. So the check takes the absolute
        // Pearson correlation against each row and keeps the better one.
        double Corr(double[] a, int row) { var b = Enumerable.Range(0, n).Select(t => r.Sources[row, t]).ToArray(); return Math.Abs(MathNet.Numerics.Statistics.Correlation.Pearson(a, b)); }
        Assert.True(Math.Max(Corr(s1, 0), Corr(s1, 1)) > 0.99);
        Assert.True(Math.Max(Corr(s2, 0), Corr(s2, 1)) > 0.99);
        // Prediction must rebuild the observed mixtures to nine decimals.
        Assert.Equal(x[1, 5], r.Prediction[1, 5], 9);
        Assert.Throws<ArgumentException>(() => Multivariate.FastIca(x, 3));
    }

    [Fact]
    public void ParafacRebuildsRankOneTensors()
    {
        double[] a = [1, 2, 3], b = [0.5, 1], c = [2, 1, 0.5, 0.25];
        var t3 = new double[3, 2, 4]; var t4 = new double[3, 2, 4, 2];
        // t3 is the outer product a∘b∘c. t4 stacks t3 and 3·t3 along a fourth axis, so it is rank
        // one as well, with fourth factor [1, 3].
        for (int i = 0; i < 3; i++) for (int j = 0; j < 2; j++) for (int k = 0; k < 4; k++) { t3[i, j, k] = a[i] * b[j] * c[k]; t4[i, j, k, 0] = t3[i, j, k]; t4[i, j, k, 1] = 3 * t3[i, j, k]; }
        var p3 = Multivariate.Parafac(t3, 1);
        Assert.Equal(t3[2, 1, 3], p3.Prediction[2, 1, 3], 9);
        var p4 = TensorN.Parafac(t4, 1);
        // Prediction is exposed as an untyped Array of the input's rank, so the element is read
        // with GetValue.
        Assert.Equal(t4[2, 1, 3, 1], (double)p4.Prediction.GetValue(2, 1, 3, 1)!, 9);
        Assert.True(p3.Converged && p4.Converged);
        Assert.Throws<ArgumentException>(() => Multivariate.Parafac(t3, 0));
        // A two-way array is not accepted by the N-way fit.
        Assert.Throws<ArgumentException>(() => TensorN.Parafac(new double[2, 2], 1));
    }

    [Fact]
    public void LocalScoreFitsOneDiffusionPerRegion()
    {
        double[] b = Lin(0, 5e9, 10);
        // The weight rows give columns 0 and 1 only the 3e-10 decay (amplitudes 1, 2), and columns
        // 2 and 3 only the 1e-9 decay (amplitudes 3, 1).
        var p = new DiffusionProblem(b, Decays(b, [3e-10, 1e-9], new double[,] { { 1, 2, 0, 0 }, { 0, 0, 3, 1 } }));
        var r = Multivariate.LocalScore(p, [[0, 1], [2, 3]]);
        Rel(3e-10, r[0].Diffusion[0], 1e-3);
        Rel(1e-9, r[1].Diffusion[0], 1e-3);
        Assert.Equal("score", r[0].Method);
        // A region that lists the same column twice must throw.
        Assert.Throws<ArgumentException>(() => Multivariate.LocalScore(p, [[0, 0]]));
        // Column 4 does not exist among the four columns, 0 to 3.
        Assert.Throws<ArgumentException>(() => Multivariate.LocalScore(p, [[4]]));
    }

    [Fact]
    public void MowRecoversFibreWeightsFromItsDictionary()
    {
        // Unit b along x, y, z, and b = 2 along the three diagonals; atoms along x, y, z.
        const double r = 1;
        var g = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 }, { r, r, 0 }, { r, 0, r }, { 0, r, r } };
        var u = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        double par = 2, perp = 0.5;
        // Shape 1: atom k gives 1/(1 + g.T_k.g), T_k = perp I + (par - perp) u_k u_k^T.
        double Atom(int i, int k) { double gg = 0, gu = 0; for (int a = 0; a < 3; a++) { gg += g[i, a] * g[i, a]; gu += g[i, a] * u[k, a]; } return 1 / (1 + perp * gg + (par - perp) * gu * gu); }
        var y = new double[6, 1];
        // The signal is twice the x atom plus once the z atom, so the expected weights are [2, 0,
        // 1].
        for (int i = 0; i < 6; i++) y[i, 0] = 2 * Atom(i, 0) + Atom(i, 2);
        var m = Mri.Mow(g, u, y, par, perp);
        Assert.Equal(Atom(3, 1), m.Dictionary[3, 1], 12);
        Assert.Equal(new[] { 2.0, 0, 1 }, Enumerable.Range(0, 3).Select(k => Math.Round(m.Coefficients[k, 0], 8)));
        // A single atom direction (1, 1, 0), of length √2, must be rejected.
        Assert.Throws<ArgumentException>(() => Mri.Mow(g, new double[,] { { 1, 1, 0 } }, y, par, perp));
        // A perpendicular diffusivity of zero must throw, and so must a negative ridge on the next
        // line.
        Assert.Throws<ArgumentException>(() => Mri.Mow(g, u, y, par, 0));
        Assert.Throws<ArgumentException>(() => Mri.Mow(g, u, y, par, perp, ridge: -1));
        Assert.Throws<ArgumentException>(() => Mri.Mow(g, u, y, par, perp, shellDirections: u));
    }

    [Fact]
    public void QbiFitsHarmonicsAndAppliesFunkRadonFactors()
    {
        var basis = new double[8, 6];
        // A dense, non-orthogonal 8 × 6 basis. Because y is built exactly from it, least squares
        // recovers c without residual.
        for (int i = 0; i < 8; i++) for (int j = 0; j < 6; j++) basis[i, j] = Math.Cos(1 + i * (j + 1) * 0.7);
        double[] c = [1, 0.2, -0.3, 0.1, 0, 0.4];
        var y = new double[8, 1];
        for (int i = 0; i < 8; i++) for (int j = 0; j < 6; j++) y[i, 0] += basis[i, j] * c[j];
        var q = Mri.Qbi(basis, y, 2);
        // Six coefficients are the even harmonics up to order 2 (1 + 5). The multipliers are 1 for
        // l = 0 and −0.5 (P₂(0)) for the five l = 2 terms.
        Assert.Equal(new[] { 1, -0.5, -0.5, -0.5, -0.5, -0.5 }, q.HarmonicMultipliers);
        // Each ODF coefficient is the fitted coefficient scaled by its multiplier, for example 0.4
        // · −0.5 = −0.2 for j = 5.
        for (int j = 0; j < 6; j++) Assert.Equal(c[j] * q.HarmonicMultipliers[j], q.OdfCoefficients[j, 0], 9);
        // Odd order 1 is rejected. So is order 4, which would need 1 + 5 + 9 = 15 even harmonics
        // against six basis columns.
        Assert.Throws<ArgumentException>(() => Mri.Qbi(basis, y, 1));
        Assert.Throws<ArgumentException>(() => Mri.Qbi(basis, y, 4));
    }
}
