/*
 * Estimates per-pixel abundances of dictionary columns in each data column. Fcls uses accelerated
 * projected gradient on the simplex. Sunsal uses ADMM with L1 shrinkage and optional positivity
 * and sum-one constraints. Clsunsal is a three-way split ADMM with row-group sparsity. For sunsal
 * with no positivity or regularization it solves least squares directly. Every path reports the
 * objective in the original data scale.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Linq; using MathNet.Numerics.LinearAlgebra;
namespace DiffusionInversion; public sealed record UnmixOptions(string Method="sunsal",double Regularization=.01,bool Positive=true,bool SumOne=false,double Mu=.1,int MaxIterations=1000,double Tolerance=1e-5);
public static class Unmixing {
 private static readonly MatrixBuilder<double> M=Matrix<double>.Build;
 /// <summary>
 /// Projects each column onto the probability simplex by finding a shift theta and clipping at
 /// zero. For the column [0.8,0.6], theta ends at 0.2, giving [0.6,0.4], which sums to 1.
 /// </summary>
 private static Matrix<double> Simplex(Matrix<double> z){var x=z.Clone();for(int col=0;col<z.ColumnCount;++col){var w=z.Column(col).OrderByDescending(v=>v).ToArray();double s=-1,theta=0;for(int i=0;i<w.Length;++i){s+=w[i];if(w[i]>s/(i+1))theta=s/(i+1);}x.SetColumn(col,z.Column(col).Map(v=>Math.Max(0,v-theta)));}return x;}
 /// <summary>
 /// Scale is the RMS dictionary entry; a zero dictionary cannot be normalised and is rejected.
 /// </summary>
 public static StructuredResult Fit(double[,] dictionary,double[,] data,UnmixOptions? options=null){var sw=Stopwatch.StartNew();var (d0,y0)=Structured.Inputs(dictionary,data);int n=d0.ColumnCount,pixels=y0.ColumnCount;double scale=d0.FrobeniusNorm()/Math.Sqrt(d0.RowCount*n);var o=options??new UnmixOptions();
  if(scale==0||o.MaxIterations<1||new[]{o.Regularization,o.Mu,o.Tolerance}.Any(v=>!double.IsFinite(v))||o.Regularization<0||o.Mu<=0||o.Tolerance<=0||!new[]{"sunsal","clsunsal","fcls"}.Contains(o.Method))throw new ArgumentException("Invalid unmixing options or zero dictionary");
  var hist=new List<object>();Matrix<double> x;int iter=0;bool converged=false,normExact=o.SumOne;string reason="iteration_limit";double value;
  // The step uses the squared spectral norm, which is the gradient's Lipschitz constant. The stop
  // measure is the largest entry of x minus its projected gradient step, which is zero at a
  // constrained optimum.
  if(o.Method=="fcls"){x=M.Dense(n,pixels,1.0/n);var z=x.Clone();double t=1,step=Math.Pow(d0.L2Norm(),2);for(int i=1;i<=o.MaxIterations;++i){var old=x;x=Simplex(z-d0.TransposeThisAndMultiply(d0*z-y0)/step);double tn=.5*(1+Math.Sqrt(1+4*t*t));z=x+((t-1)/tn*(x-old));t=tn;var g=d0.TransposeThisAndMultiply(d0*x-y0);double v=(x-Simplex(x-g)).Enumerate().Max(Math.Abs);hist.Add(new { iteration=i,residual=v});iter=i;if(v<=o.Tolerance){converged=true;reason="kkt_tolerance";break;}}
   // Sum-one always holds here, because every iterate comes from Simplex.
   value=.5*Math.Pow((d0*x-y0).FrobeniusNorm(),2);normExact=true;}else{
   // Dividing both d0 and y0 by fro scales the squared error by 1/fro², so dividing lambda by fro²
   // keeps the same minimiser.
   double fro=d0.FrobeniusNorm()/Math.Sqrt(d0.RowCount*n);var d=d0/fro;var y=y0/fro;double lambda=o.Regularization/(fro*fro);double tol=Math.Sqrt(n*pixels)*o.Tolerance;
   var g=d.TransposeThisAndMultiply(d);var b=d.TransposeThisAndMultiply(y);double mu=o.Mu;
   // With sum-one, x is one/n plus a combination of e_j − e_last vectors that sum to zero. Every
   // column therefore sums to 1, and only the free coordinates are solved by pseudoinverse.
   if(o.Method=="sunsal"&&!o.Positive&&o.Regularization==0){if(normExact){var ones=M.Dense(n,pixels,1.0/n);if(n==1)x=ones;else{var basis=M.Dense(n,n-1,(i,j)=>i==n-1?-1:(i==j?1:0));x=ones+basis*(d*basis).PseudoInverse()*(y-d*ones);}}else x=d.PseudoInverse()*y;reason="least_squares_complete";converged=true;}
   else if(o.Method=="sunsal"){
     // cvec is (G+μI)⁻¹·1 scaled to sum 1. Subtracting cvec·(colsum−1) makes each column sum
     // exactly 1.
     mu=10*lambda+.01;var ch=(g+mu*M.DenseIdentity(n)).Cholesky();var cvec=ch.Solve(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(n,1));cvec/=cvec.Sum();x=ch.Solve(b);var xz=x.Clone();var nu=M.Dense(n,pixels);
     // Residuals are checked at iterations 1, 11, 21 and so on. When mu changes, nu is divided by
     // the same ratio so mu·nu stays fixed, and the factorisation is rebuilt.
     for(int i=1;i<=o.MaxIterations;++i){var prev=xz;xz=(x-nu).Map((double v)=>Math.Sign(v)*Math.Max(Math.Abs(v)-lambda/mu,0)).Map(v=>o.Positive?Math.Max(0,v):v);x=ch.Solve(b+mu*(xz+nu));if(normExact)for(int c=0;c<pixels;++c)x.SetColumn(c,x.Column(c)-cvec*(x.Column(c).Sum()-1));nu-=x-xz;iter=i;if(i%10==1){var r1=(x-xz).FrobeniusNorm();var r2=mu*(xz-prev).FrobeniusNorm();double ratio=r1>10*r2?2:(r2>10*r1?.5:1);hist.Add(new{iteration=i,primal=r1,dual=r2,mu});if(Math.Max(r1,r2)<=tol){reason="legacy_residual_stop";converged=true;break;}if(ratio!=1){mu*=ratio;nu/=ratio;ch=(g+mu*M.DenseIdentity(n)).Cholesky();cvec=ch.Solve(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(n,1));cvec/=cvec.Sum();}}}
     // Data fit, group shrinkage and positivity each get a split copy of u. The u system has fixed
     // weights, so its Cholesky is factored once even though mu adapts. Group shrinkage zeroes
     // whole rows, dropping one dictionary column across all pixels at once.
     x=xz;}else{if(normExact||!o.Positive)throw new ArgumentException("CLSUnSAL uses positivity without sum-one");x=(g+mu*M.DenseIdentity(n)).Solve(b);var u=x.Clone();var v=new[]{d*x,x.Clone(),x.Clone()};var nu=v.Select(z=>z.Clone()).ToArray();var ch=(g+2*M.DenseIdentity(n)).Cholesky();for(int i=1;i<=o.MaxIterations;++i){var uold=u;u=ch.Solve(d.TransposeThisAndMultiply(v[0]+nu[0])+v[1]+nu[1]+v[2]+nu[2]);var m0=d*u;v[0]=(y+mu*(m0-nu[0]))/(1+mu);var a=u-nu[1];v[1]=a.Clone();for(int j=0;j<n;++j){double norm=Math.Max(a.Row(j).L2Norm()-lambda/mu,0);double den=norm+lambda/mu;v[1].SetRow(j,a.Row(j)*(den>0?norm/den:0));}v[2]=(u-nu[2]).Map(z=>Math.Max(0,z));var models=new[]{m0,u,u};for(int j=0;j<3;++j)nu[j]+=v[j]-models[j];iter=i;if(i%10==1){double primal=Enumerable.Range(0,3).Sum(j=>(models[j]-v[j]).FrobeniusNorm());double dual=mu*(u-uold).FrobeniusNorm();hist.Add(new{iteration=i,primal,dual,mu});if(Math.Max(primal,dual)<=tol){reason="legacy_residual_stop";break;}if(primal>10*dual)mu*=2;else if(dual>10*primal)mu/=2;}}x=v[2];}
   // For clsunsal the penalty sums row norms; for the other methods it is L1.
   value=.5*Math.Pow((d0*x-y0).FrobeniusNorm(),2)+(o.Method=="clsunsal"?Enumerable.Range(0,n).Sum(i=>x.Row(i).L2Norm()):x.Enumerate().Sum(Math.Abs))*o.Regularization;}
  // Sum_one_error is the worst column-sum deviation from 1.
  var r=d0*x;var extra=new Dictionary<string,object?>{["method"]=o.Method,["objective"]=value,["truth_used"]=false,["minimum_coefficient"]=x.Enumerate().Min()};if(normExact)extra["sum_one_error"]=Enumerable.Range(0,pixels).Max(j=>Math.Abs(x.Column(j).Sum()-1));return new StructuredResult(x.ToArray(),r.ToArray(),(r-y0).ToArray(),hist.ToArray(),reason,converged,iter,sw.Elapsed.TotalSeconds,extra);}
}
