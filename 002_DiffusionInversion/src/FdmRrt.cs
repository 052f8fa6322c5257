/*
 * Turns a two-dimensional complex signal, sampled at dwell intervals along its first index and
 * along the b axis in its second, into a complex frequency-by-diffusion map. Pencils projects the
 * signal onto a Fourier basis, giving three rank-by-rank matrices (unshifted, shifted along the
 * first index, shifted along b) and a projected data vector. Fit reads the map from these either
 * by regularized resolvent inversion at each grid point ("rrt") or by eigen-decomposing the
 * shifted matrices into complex frequencies and rates ("fdm"). FitWindows covers a wide frequency
 * range with half-overlapping basis windows, calls Fit on each with one shared scale, and blends
 * the results with Hann weights.
 */
namespace DiffusionInversion;
using System.Numerics;
using MathNet.Numerics.LinearAlgebra;

public static class FdmRrt
{
    private static readonly MatrixBuilder<Complex> M = Matrix<Complex>.Build;
    private static readonly Complex I = Complex.ImaginaryOne;
    internal static bool IsFinite(Complex z) => double.IsFinite(z.Real) && double.IsFinite(z.Imaginary);

    /// <summary>
    /// Regularized pseudo-inverse from the SVD a = U S V^H: each singular value s becomes
    /// s/(s^2+lambda), so large values invert to about 1/s while small ones fall toward zero;
    /// lambda 0.01 and s 0.1 give 0.1/0.02 = 5 instead of 10.
    /// </summary>
    private static Matrix<Complex> InvReg(Matrix<Complex> a, double lambda)
    {
        var sv = a.Svd();
        return sv.VT.ConjugateTranspose() * M.Diagonal(sv.S.Count, sv.S.Count, i => sv.S[i] / (sv.S[i] * sv.S[i] + lambda)) * sv.U.ConjugateTranspose();
    }

    /// <summary>
    /// Forms G^T·Hk·G, where G[i,j] = exp(i·tau·i·basis[j]) over indices 0..npos and Hk is the
    /// Hankel matrix of one column of ap; the plain transpose, not the conjugate, makes each result
    /// complex-symmetric.
    /// </summary>
    private static (Matrix<Complex>[] H, MathNet.Numerics.LinearAlgebra.Vector<Complex> Data) Pencils(Complex[,] fid, double[] basis, double dwell)
    {
        int n1 = fid.GetLength(0), d = fid.GetLength(1), npos = n1 / 2 - 1, m = d / 2 - 1, rank = basis.Length;
        double tau = 2 * Math.PI * dwell;
        var g = M.Dense(npos + 1, rank, (i, j) => Complex.Exp(I * tau * i * basis[j]));
        var ap = M.Dense(n1 - 1, 3);
        for (int a = 0; a < n1 - 1; a++) for (int b = 0; b < d - 1; b++)
            {
                // Triangular weight over b: d=8, m=3 gives 1,2,3,4,3,2,1. Column 0 is the weighted
                // sum, column 1 uses the next row and column 2 the next b column.
                var w = m - Math.Abs(m - b) + 1; ap[a, 0] += w * fid[a, b]; ap[a, 1] += w * fid[a + 1, b]; ap[a, 2] += w * fid[a, b + 1];
            }
        var h = Enumerable.Range(0, 3).Select(_ => M.Dense(rank, rank)).ToArray();
        // Hankel rows are built 128 at a time; the index start+i+j reaches 2·npos = n1-2, the last
        // row of ap.
        for (int start = 0; start <= npos; start += 128)
        {
            int end = Math.Min(start + 128, npos + 1);
            for (int p = 0; p < 3; p++) h[p] += g.SubMatrix(start, end - start, 0, rank).Transpose() * M.Dense(end - start, npos + 1, (i, j) => ap[start + i + j, p]) * g;
        }
        // Sums each row 0..npos over b columns 0..m, then projects the result onto the basis with
        // G^T.
        var data = g.Transpose() * MathNet.Numerics.LinearAlgebra.Vector<Complex>.Build.Dense(npos + 1, i => Enumerable.Range(0, m + 1).Aggregate(Complex.Zero, (z, j) => z + fid[i, j]));
        return (h, data);
    }

    public static FdmRrtResult Fit(Complex[,] fid, double[] b, double dwell, double[] frequency, double[] diffusion, double[]? basis = null, string method = "rrt", double regularization = .01, bool pseudo = false, double diffusionSigma = -1, string eigenPolicy = "legacy", double? matrixScale = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int n1 = fid.GetLength(0), d = fid.GetLength(1), npos = n1 / 2;
        // Accepts an axis only if it has at least two finite points, rises at the first step, and
        // every step matches the first within a relative 1e-8.
        bool Uniform(double[] x) => x.Length >= 2 && x.All(double.IsFinite) && x[1] > x[0] && x.Zip(x.Skip(1)).All(ab => Math.Abs(ab.Second - ab.First - (x[1] - x[0])) <= 1e-8 * (x[1] - x[0]));
        if (n1 < 4 || d < 4 || n1 % 2 != 0 || d % 2 != 0 || d != b.Length || !fid.Cast<Complex>().All(IsFinite) || !double.IsFinite(dwell) || dwell <= 0 || !Uniform(b) || !Uniform(frequency) || !Uniform(diffusion) || b[0] < 0 || diffusion[0] < 0 || !double.IsFinite(regularization) || regularization <= 0 || new[] { "fdm", "rrt" }.Contains(method) == false || !double.IsFinite(diffusionSigma) || (pseudo && method == "fdm" && diffusionSigma <= 0)) throw new ArgumentException("Invalid FDM/RRT axes/FID/options");
        if (new[] { "legacy", "portable" }.Contains(eigenPolicy) == false || (method == "fdm" && diffusionSigma == 0)) throw new ArgumentException("Invalid eigen policy/display width");
        // Spreads min(8, n1/2) points evenly from the first to the last frequency; n1 >= 4 makes
        // that count at least 2, so the division is never by zero. With n1=4 the basis is just the
        // two end frequencies.
        basis ??= Enumerable.Range(0, Math.Min(8, npos)).Select(i => frequency[0] + (frequency[^1] - frequency[0]) * i / (Math.Min(8, npos) - 1)).ToArray();
        // Basis points must be distinct, and basis and grid values must be strictly inside
        // ±0.5/dwell.
        if (basis.Length < 1 || basis.Any(x => !double.IsFinite(x)) || basis.Distinct().Count() != basis.Length || basis.Concat(frequency).Any(x => Math.Abs(x) >= .5 / dwell)) throw new ArgumentException("Invalid Fourier basis/Nyquist limit");
        int rank = basis.Length; double tau = 2 * Math.PI * dwell, db = b[1] - b[0], df = frequency[1] - frequency[0], dk = diffusion[1] - diffusion[0];
        var (h, a) = Pencils(fid, basis, dwell); var k = h[0]; var mm = h[1]; var n = h[2];
        // Defaults to the mean diagonal magnitude of the unshifted matrix; regularization is
        // multiplied by it, so lambda is relative to the data's size.
        double scale = matrixScale ?? k.Diagonal().Select(z => z.Magnitude).Average();
        if (!double.IsFinite(scale) || scale <= 0) throw new ArgumentException("Invalid Fourier overlap scale");
        var diff = M.Dense(rank, diffusion.Length); var spectrum = M.Dense(frequency.Length, diffusion.Length);
        if (method == "rrt")
        {
            for (int p = 0; p < diffusion.Length; p++)
            {
                // For each diffusion D the b-shifted matrix is divided by exp(-db·D); k times the
                // regularized inverse of the difference gives one column, applied a second time
                // when pseudo.
                var inv = k * InvReg(k - n / (Complex)Math.Exp(-db * diffusion[p]), regularization * scale);
                var vector = inv * a;
                diff.SetColumn(p, pseudo ? inv * vector : vector);
            }
            for (int q = 0; q < frequency.Length; q++)
            {
                // Frequency rows mirror this with the first-index-shifted matrix and
                // exp(-i·tau·f); each row is the data times this inverse, times the diffusion
                // columns.
                var inv = InvReg(k - mm / Complex.Exp(-I * tau * frequency[q]), regularization * scale);
                var row = a.ToRowMatrix() * inv; if (pseudo) row = row * k * inv; spectrum.SetRow(q, (row * diff).Row(0));
            }
        }
        else
        {
            // Singular values of k below regularization·scale are raised to that floor, so k is
            // nonsingular before the solves below.
            var sv = k.Svd(true); k = sv.U * M.Diagonal(rank, rank, i => Math.Max(sv.S[i].Real, regularization * scale)) * sv.VT;
            // Eigenvalues of k⁻¹·mm and k⁻¹·n carry exp(-i·tau·f) and exp(-db·D) for each
            // component, which the logarithms below turn back into frequencies and rates.
            var ap = k.Solve(mm).Evd(); var an = k.Solve(n).Evd(); var dx = ap.EigenValues; var dyv = an.EigenValues;
            var dxm = ap.EigenVectors; var dym = an.EigenVectors;
            // Both policies scale eigenvectors by square roots of X^T·k·X: portable divides each
            // column by the root of its diagonal entry so that x^T·k·x = 1, legacy solves against
            // the entrywise root of the whole matrix; they agree when that matrix is diagonal.
            if (eigenPolicy == "legacy"){ dxm = (dxm.Transpose()*k*dxm).Map(Complex.Sqrt).Transpose().Solve(dxm.Transpose()).Transpose(); dym = (dym.Transpose()*k*dym).Map(Complex.Sqrt).Transpose().Solve(dym.Transpose()).Transpose(); }
            else { var dxn=(dxm.Transpose()*k*dxm).Diagonal().Map(Complex.Sqrt); var dyn=(dym.Transpose()*k*dym).Diagonal().Map(Complex.Sqrt); for(int j=0;j<rank;j++){ dxm.SetColumn(j,dxm.Column(j)/dxn[j]); dym.SetColumn(j,dym.Column(j)/dyn[j]); } }
            // Flips a column when its largest-magnitude entry (first on ties) has a negative
            // dominant part, real if |Re| >= |Im| else imaginary; vecs is dxm or dym itself, so
            // the flip is in place.
            if (eigenPolicy=="portable") foreach(var vecs in new[]{dxm,dym}) for(int c=0;c<rank;c++){ int ix=Enumerable.Range(0,rank).OrderByDescending(j=>vecs[j,c].Magnitude).First(); var z=vecs[ix,c]; if((Math.Abs(z.Real)>=Math.Abs(z.Imaginary)?z.Real:z.Imaginary)<0) vecs.SetColumn(c,-vecs.Column(c)); }
            var frequencies = dx.Map(z => -Complex.Log(z) / (I * tau)); var rates = dyv.Map(z => -Complex.Log(z) / db);
            // wd and wf are the data's weights on each eigenvector, and v couples the two
            // eigenbases through k.
            var wd = dxm.Transpose() * a; var wf = dym.Transpose() * a; var v = dxm.Transpose() * k * dym;
            // Rates with |Im| below 1e-10 get imaginary part 1e-10 times the old sign (legacy, so
            // an exact zero stays zero) or +1e-10 (portable); dyv is then rebuilt from the
            // adjusted rates.
            for (int p=0;p<rank;p++) if (Math.Abs(rates[p].Imaginary)<1e-10) rates[p] = new Complex(rates[p].Real, 1e-10*(eigenPolicy=="legacy"?Math.Sign(rates[p].Imaginary):1)); for(int p=0;p<rank;p++) dyv[p]=Complex.Exp(-db*rates[p]);
            double s = Math.Max(diffusionSigma, dk/10);
            for(int j=0;j<rank;j++) for(int p=0;p<diffusion.Length;p++)
            {
                // radius is in grid steps: the whole grid when diffusionSigma < 0, else 3·s/dk, so
                // s=0.2 and dk=0.1 keep 6 steps either side of nc, the rate's real part as a grid
                // index.
                double center=rates[j].Real; double nc=(center-diffusion[0])/dk; double radius = diffusionSigma<0?diffusion.Length:3*s/dk, kk=diffusion[p];
                if(p < Math.Max(Math.Floor(nc - radius),0) || p > Math.Min(Math.Ceiling(nc + radius),diffusion.Length-1)) continue;
                // Integrates 1/(D - rate) over the bin [kk-dk/2, kk+dk/2] as a difference of edge
                // terms; a nonnegative diffusionSigma multiplies in a Gaussian centred on the real
                // rate, normalized with s.
                if(pseudo){ var u=-(1/(kk-dk/2-rates[j])-1/(kk+dk/2-rates[j]))*wf[j]; diff[j,p]=u; if(diffusionSigma>=0) diff[j,p]*=Math.Exp(-Math.Pow(kk-center,2)/(2*diffusionSigma*diffusionSigma))/(s*Math.Sqrt(2*Math.PI)); }
                else { double g=Math.Exp(-db*kk), x=g/Math.Exp(-db*dk/2), y=g*Math.Exp(-db*dk/2); diff[j,p]=(Complex.Log((y-dyv[j])/(x-dyv[j]))-db*dk)*wf[j]; if(diffusionSigma>=0) diff[j,p]*=Math.Exp(-Math.Pow(kk-center,2)/(2*diffusionSigma*diffusionSigma))/(s*Math.Sqrt(2*Math.PI)); }
            }
            diff = v * diff;
            // Uses the same two bin forms on the frequency axis, with edges f±df/2 and eigenvalues
            // dx; multiplying by the coupled diffusion matrix gives each map row.
            for(int q=0;q<frequency.Length;q++){ double f=frequency[q]; var row=M.Dense(1,rank); for(int j=0;j<rank;j++){ if(pseudo) row[0,j]=I*(1/(f-df/2-frequencies[j])-1/(f+df/2-frequencies[j]))*wd[j]; else {var g=Complex.Exp(-I*tau*f); var x=g/Complex.Exp(-I*tau*df/2); var y=g*Complex.Exp(-I*tau*df/2); row[0,j]=I*Complex.Log(y*(x-dx[j])/(x*(y-dx[j])))*wd[j];} } spectrum.SetRow(q,(row*diff).Row(0)); }
        }
        // A non-finite entry anywhere aborts the fit instead of being replaced.
        if (spectrum.Enumerate().Any(z => !IsFinite(z))) throw new ArithmeticException("Undefined map; no NaN replacement");
        var mags = new double[frequency.Length, diffusion.Length]; for(int i=0;i<frequency.Length;i++) for(int j=0;j<diffusion.Length;j++) mags[i,j]=spectrum[i,j].Magnitude;
        return new FdmRrtResult(method, spectrum.ToArray(), mags, h.Select(x => x.ToArray()).ToArray(), a.ToArray(), scale, sw.Elapsed.TotalSeconds, method == "fdm" ? $"{eigenPolicy} complex map; C# regularized solve/eig instead of QZ; legacy display fails cross-language agreement; not masses" : "complex map; not masses");
    }

    public static FdmRrtResult FitWindows(Complex[,] fid, double[] b, double dwell, double[] frequency, double[] diffusion, int windowBasis = 8, double rho = 1.1, string method = "rrt", double regularization = .01, bool pseudo = false, double diffusionSigma = -1, string eigenPolicy = "legacy")
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        if (frequency.Length < 2 || !double.IsFinite(dwell) || dwell <= 0 || windowBasis < 2 || windowBasis % 2 != 0 || !double.IsFinite(rho) || rho <= 0) throw new ArgumentException("Invalid window options");
        // delta is 1/(rho·dwell·n1/2): dwell=0.001, n1=200, rho=1 give delta=10 and, with
        // windowBasis 8, width=80. last extends one grid step past the final frequency.
        double delta = 1/(dwell*(fid.GetLength(0)/2)*rho), width = windowBasis*delta; double first = frequency[0], last = frequency[^1]+frequency[1]-frequency[0];
        // One centred window is used when it is wider than twice the span; otherwise windows step
        // by half a width and all = windowBasis·(windows+1)/2 points exactly fill the last one.
        // Span 20 and width 10 give 5 windows and, with windowBasis 8, 24 points.
        bool single = width > 2*(last-first); int windows = single ? 1 : (int)Math.Ceiling(2*(last-first)/width + 1); int all = single?windowBasis:windowBasis*(windows+1)/2; double origin = single?(first+last-width)/2:first-width/2;
        // These matrices supply only the shared scale and the returned arrays; each Fit call
        // rebuilds its own from its slice of the basis.
        var basis = Enumerable.Range(1,all).Select(i=>origin+i*delta).ToArray(); var (subs,data)=Pencils(fid,basis,dwell); double scale=subs[0].Diagonal().Select(z=>z.Magnitude).Average(); var sum=M.Dense(frequency.Length,diffusion.Length);
        // Window i takes windowBasis points from index i·windowBasis/2, centred near first +
        // i·width/2; its map is weighted by 0.5 - 0.5·cos(2π(f-a)/width) on [a, a+width), zero at
        // the edges and 1 at that centre, so neighbouring tapers sum to 1.
        for(int i=0;i<windows;i++){ var part=basis.Skip(i*windowBasis/2).Take(windowBasis).ToArray(); var r=Fit(fid,b,dwell,frequency,diffusion,part,method,regularization,pseudo,diffusionSigma,eigenPolicy,scale); double a=first+.5*(i-1)*width,c=a+width; for(int f=0;f<frequency.Length;f++){ double g=single?1:(frequency[f]>=a&&frequency[f]<c?.5+.5*Math.Cos((frequency[f]-a)*2*Math.PI/width+Math.PI):0); for(int p=0;p<diffusion.Length;p++) sum[f,p]+=g*r.ComplexMap[f,p]; } }
        var mags=new double[frequency.Length,diffusion.Length]; for(int i=0;i<frequency.Length;i++) for(int j=0;j<diffusion.Length;j++) mags[i,j]=sum[i,j].Magnitude; return new FdmRrtResult(method,sum.ToArray(),mags,subs.Select(z=>z.ToArray()).ToArray(),data.ToArray(),scale,sw.Elapsed.TotalSeconds,$"{windows} Fourier windows; {eigenPolicy} policy; complex map not masses");
    }
}
