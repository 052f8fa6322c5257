/*
 * Fits a signal as a sum of rank complex exponentials z^i and, when sample positions b are given,
 * turns admissible poles into decay rates and weights. Fit takes the unscaled FFT of the signal,
 * divides it by the unit-circle nodes, and greedily grows a support set of rank+1 nodes for a
 * barycentric rational approximation, logging the worst off-support error at each step. The final
 * Cauchy and Loewner matrices feed an SVD whose leading rows form a pencil; its eigenvalues are
 * the poles, and a Vandermonde least-squares solve gives their amplitudes.
 */
using System; using System.Diagnostics; using System.Linq; using System.Numerics; using MathNet.Numerics.LinearAlgebra; using MathNet.Numerics.LinearAlgebra.Factorization; using MathNet.Numerics.IntegralTransforms;
namespace DiffusionInversion;
public static class Espira{
 static readonly MatrixBuilder<Complex> M=Matrix<Complex>.Build;static readonly VectorBuilder<Complex> V=MathNet.Numerics.LinearAlgebra.Vector<Complex>.Build;
 /// <summary>
 /// At least 2*rank+2 finite samples are needed so that rank+1 support nodes still leave rank+1
 /// rows; for rank 1 that is 4 samples.
 /// </summary>
 public static EspiraResult Fit(Complex[] signal,int rank,double[] b=null,double poleTolerance=1e-7){var sw=Stopwatch.StartNew();var n=signal.Length;if(rank<1||n<2*rank+2||signal.Any(z=>!double.IsFinite(z.Real)||!double.IsFinite(z.Imaginary))||!double.IsFinite(poleTolerance)||poleTolerance<=0)throw new ArgumentException("Finite vector, rank>=1, 2*rank+2 samples required");var s=V.DenseOfArray(signal);var f=signal.ToArray();Fourier.Forward(f,FourierOptions.NoScaling);var F=V.DenseOfArray(f);var Z=V.Dense(n,i=>Complex.Exp(2*Complex.ImaginaryOne*Math.PI*i/n));var vals=F.PointwiseDivide(Z);var remaining=Enumerable.Range(0,n).ToList();var supp=new System.Collections.Generic.List<int>();var res=V.Dense(n,vals.Select(z=>z.Magnitude).Max());int first=Enumerable.Range(0,n).OrderByDescending(i=>vals[i].Magnitude).First();var errors=new System.Collections.Generic.List<double>();Matrix<Complex> C=M.Dense(1,1),LW=M.Dense(1,1);
 // Step 0 starts from the largest-magnitude transform value; later steps add the node where the
 // current approximation misses most.
 for(int step=0;step<=rank;step++){if(step>0)first=remaining.OrderByDescending(i=>(vals[i]-res[i]).Magnitude).First();supp.Add(first);remaining.Remove(first);
  C=M.Dense(remaining.Count,supp.Count,(i,j)=>1/(Z[remaining[i]]-Z[supp[j]]));LW=M.Dense(remaining.Count,supp.Count,(i,j)=>C[i,j]*(vals[remaining[i]]-vals[supp[j]]));
  // The weights are the right singular vector of the smallest singular value, and cloning vals
  // keeps support nodes at their exact values.
  if(step>0){var u=LW.Svd(true).VT.ConjugateTranspose().Column(supp.Count-1);var den=C*u;if(den.Any(z=>z.Magnitude==0))throw new ArithmeticException("AAA denominator vanishes off support");var num=C*u.PointwiseMultiply(V.Dense(supp.Count,i=>vals[supp[i]]));res=vals.Clone();for(int i=0;i<remaining.Count;i++)res[remaining[i]]=num[i]/den[i];}
  errors.Add(remaining.Max(i=>(vals[i]-res[i]).Magnitude));
 }
 // Stacking both matrices and keeping the first rank right singular vectors splits them into the
 // pencil halves A and B.
 var C0=M.Dense(remaining.Count,supp.Count,(i,j)=>C[i,j]*(F[remaining[i]]-F[supp[j]]));var Hs=M.Dense(remaining.Count,2*supp.Count,(i,j)=>j<supp.Count?LW[i,j]:C0[i,j-supp.Count]);var svd=Hs.Svd(true);var Vt=svd.VT.SubMatrix(0,rank,0,2*supp.Count);var A=Vt.SubMatrix(0,rank,0,supp.Count);var B=Vt.SubMatrix(0,rank,supp.Count,supp.Count);
 // Sorting by real part, then imaginary part, fixes the pole order that coef, diffusion and p all
 // follow.
 var z=(A.Transpose().PseudoInverse()*B.Transpose()).Evd(Symmetricity.Unknown).EigenValues.ToArray().OrderBy(z=>z.Real).ThenBy(z=>z.Imaginary).ToArray();
 var P=M.Dense(n,z.Length,(i,j)=>Complex.Pow(z[j],i));var coef=P.Svd(true).Solve(s);var fit=P*coef;double[] diffusion=null,p=null;bool[] valid=null;string admissibility="not_requested";
 // A pole z=exp(-0.5) with spacing db=0.5 gives diffusion 1 and p=coef*exp(b[0]). Poles not real
 // within tolerance in (0,1], or with a complex or negative amplitude, become NaN.
 if(b!=null){if(b.Length!=n||b.Any(z=>!double.IsFinite(z)||z<0)||b[1]<=b[0])throw new ArgumentException("Increasing uniform b required");double db=b[1]-b[0];for(int i=1;i<n;i++)if(b[i]<=b[i-1]||Math.Abs(b[i]-b[i-1]-db)>1e-10*db+1e-14*Math.Max(1,Math.Abs(b[^1])))throw new ArgumentException("Increasing uniform b required");valid=Enumerable.Range(0,z.Length).Select(i=>Math.Abs(z[i].Imaginary)<=poleTolerance&&z[i].Real>0&&z[i].Real<=1&&Math.Abs(coef[i].Imaginary)<=poleTolerance&&coef[i].Real>=0).ToArray();diffusion=Enumerable.Range(0,z.Length).Select(i=>valid[i]?-Math.Log(z[i].Real)/db:double.NaN).ToArray();p=Enumerable.Range(0,z.Length).Select(i=>valid[i]?coef[i].Real*Math.Exp(b[0]*diffusion[i]):double.NaN).ToArray();for(int i=0;i<valid.Length;i++){valid[i]&=double.IsFinite(diffusion[i])&&double.IsFinite(p[i]);if(!valid[i]){diffusion[i]=double.NaN;p[i]=double.NaN;}}admissibility=valid.All(z=>z)?"all_poles_admissible":"nonphysical_poles_retained";}
 // The residual is fit minus signal.
 return new EspiraResult(z,coef.ToArray(),fit.ToArray(),(fit-s).ToArray(),supp.ToArray(),errors.ToArray(),svd.S.Select(z=>z.Real).ToArray(),rank,sw.Elapsed.TotalSeconds,diffusion,p,valid,admissibility,"complex_exponential_sum");
 }}
