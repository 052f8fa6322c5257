/*
 * Fits a rank-R CP model to a 3- or 4-way double array by alternating least squares. Each sweep
 * refits one factor matrix per mode against the tensor unfolded along that mode, using
 * Solvers.Nnls when positive is set. After each sweep the factors are rescaled and the
 * reconstruction and squared error are rebuilt. Iteration stops once that error stops changing.
 */
using System; using System.Diagnostics; using System.Linq; using MathNet.Numerics.LinearAlgebra;
namespace DiffusionInversion; public static class TensorN {
 private static readonly MatrixBuilder<double> M=Matrix<double>.Build;
 /// <summary>
 /// Splits a flat index row-major with the last axis fastest: flat 4 with dims [2,3] gives 4%3=1,
 /// then 1%2=1, so (1,1).
 /// </summary>
 private static int[] Decode(int flat,int[] dims){var c=new int[dims.Length];for(int a=dims.Length-1;a>=0;--a){c[a]=flat%dims[a];flat/=dims[a];}return c;}
 /// <summary>
 /// Factors start from a fixed sine pattern in [0,1], so the same input always gives the same
 /// result.
 /// </summary>
 public static TensorNResult Parafac(Array tensor,int rank=2,bool positive=true,int maxIterations=500,double tolerance=1e-8){int p=tensor.Rank;var dims=Enumerable.Range(0,p).Select(tensor.GetLength).ToArray();if(p<3||p>4||rank<1||dims.Any(n=>n<1)||tensor.GetType().GetElementType()!=typeof(double)||tensor.Cast<double>().Any(v=>!double.IsFinite(v))||maxIterations<1||tolerance<=0)throw new ArgumentException("Finite 3/4-way double tensor required");var sw=Stopwatch.StartNew();var f=Enumerable.Range(0,p).Select(m=>M.Dense(dims[m],rank,(i,j)=>.5+.5*Math.Sin(1+i+7*j+13*m))).ToArray();var hist=new System.Collections.Generic.List<double>();double previous=double.PositiveInfinity,residual=0;bool ok=false;int it;var recon=Array.CreateInstance(typeof(double),dims);
  // Row r of khatri multiplies the other modes' factor rows at r's decoded index, and row r of
  // data holds the matching tensor fibre, so khatri times the transposed mode factor should
  // reproduce data.
  for(it=1;it<=maxIterations;++it){for(int mode=0;mode<p;++mode){var comp=Enumerable.Range(0,p).Where(m=>m!=mode).ToArray();var cd=comp.Select(m=>dims[m]).ToArray();int n=cd.Aggregate(1,(a,b)=>a*b);var khatri=M.Dense(n,rank);var data=M.Dense(n,dims[mode]);for(int r=0;r<n;++r){var cc=Decode(r,cd);for(int a=0;a<rank;++a){double v=1;for(int z=0;z<comp.Length;++z)v*=f[comp[z]][cc[z],a];khatri[r,a]=v;}var full=new int[p];for(int z=0;z<comp.Length;++z)full[comp[z]]=cc[z];for(int i=0;i<dims[mode];++i){full[mode]=i;data[r,i]=Convert.ToDouble(tensor.GetValue(full));}}
  var x=(positive?Solvers.Nnls(khatri,data):khatri.Svd(true).Solve(data)).Transpose();f[mode]=x;}
  // Mode 0 absorbs each column norm of the later modes, which leaves every rank-one term
  // unchanged; the 1e-300 floor avoids dividing by zero.
  for(int m=1;m<p;++m)for(int r=0;r<rank;++r){double scale=Math.Max(f[m].Column(r).L2Norm(),1e-300);f[m].SetColumn(r,f[m].Column(r)/scale);f[0].SetColumn(r,f[0].Column(r)*scale);}
  residual=0;for(int i=0;i<tensor.Length;++i){int[] c=Decode(i,dims);double rec=0;for(int r=0;r<rank;++r){double v=1;for(int m=0;m<p;++m)v*=f[m][c[m],r];rec+=v;}recon.SetValue(rec,c);residual+=Math.Pow(rec-Convert.ToDouble(tensor.GetValue(c)),2);}hist.Add(residual);
  // The first sweep never stops because previous starts infinite. A loop that runs out leaves it
  // at maxIterations+1, which is why the result clamps it with Math.Min.
  if(double.IsFinite(previous)&&Math.Abs(previous-residual)<=tolerance*Math.Max(1,previous)){ok=true;break;}previous=residual;}
 return new TensorNResult(f.Select(x=>x.ToArray()).ToArray(),recon,residual,ok,Math.Min(it,maxIterations),sw.Elapsed.TotalSeconds,hist.ToArray(),"objective stagnation, not a stationarity certificate");}
}
