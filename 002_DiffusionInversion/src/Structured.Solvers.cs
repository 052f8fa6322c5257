/*
 * Fits a coefficient matrix W so that the dictionary times W reproduces each data column, with the
 * iterative paths clamping W to nonnegative values. Fit checks its inputs through Inputs, then
 * branches on the method name. One branch holds three splitting schemes that work on RMS-scaled
 * data and share one Cholesky factor and the singular-value Shrink. The others are a per-column
 * primal–dual scheme with a KKT check and a baseline-plus-NNLS solve. TailoredNorm runs a separate
 * fixed-budget reweighted solve once for each exponent, and every path fills the same
 * StructuredResult shape.
 */
using System.Diagnostics; using System.Text.Json; using MathNet.Numerics; using MathNet.Numerics.LinearAlgebra; using MathNet.Numerics.LinearAlgebra.Solvers;
namespace DiffusionInversion;
/// <summary>
/// Eps is the double machine epsilon and Tiny the smallest normal double; both serve as floors that
/// keep divisions away from zero.
/// </summary>
public static class Structured{static readonly MatrixBuilder<double> M=Matrix<double>.Build;const double Eps=2.220446049250313e-16,Tiny=2.2250738585072014e-308;
/// <summary>
/// Rejects empty matrices, mismatched row counts and any NaN or infinity, so every solver below can
/// assume shapes that agree and finite values.
/// </summary>
internal static (Matrix<double> A,Matrix<double> Y) Inputs(double[,] dictionary,double[,] data){var a=M.DenseOfArray(dictionary);var y=M.DenseOfArray(data);if(a.RowCount<1||a.ColumnCount<1||y.ColumnCount<1||y.RowCount!=a.RowCount||a.Enumerate().Concat(y.Enumerate()).Any(v=>!double.IsFinite(v)))throw new ArgumentException("Finite compatible real matrices required");return (a,y);}
/// <summary>
/// Reweighted singular-value shrink: each singular value v becomes max(v − penalty/(v+Eps), 0), so
/// large values barely move and small ones vanish. With penalty 0.01, v=1 gives 0.99 and v=0.05
/// gives 0. The full U and VT are trimmed to r columns and rows to match S.
/// </summary>
static Matrix<double> Shrink(Matrix<double> z,double penalty){var s=z.Svd(true);var r=s.S.Count;return s.U.SubMatrix(0,z.RowCount,0,r)*M.DiagonalOfDiagonalVector(s.S.Map(v=>Math.Max(v-penalty/(v+Eps),0)))*s.VT.SubMatrix(0,r,0,z.ColumnCount);}
/// <summary>
/// When MaxIterations is null the budget depends on the method: 999 for ipsplru, 1500 for lrspilt
/// and 1000 otherwise.
/// </summary>
public static StructuredResult Fit(double[,] dictionary,double[,] data,StructuredOptions options=null,double[,] initial=null,double[] baseline=null){options??=new("adsplru",.01,.01,1,null,1e-5,1,10,.1);var stopwatch=Stopwatch.StartNew();var (a,y)=Inputs(dictionary,data);int m=a.RowCount,n=a.ColumnCount,batch=y.ColumnCount,iterations=options.MaxIterations??(options.Method=="ipsplru"?999:options.Method=="lrspilt"?1500:1000);
// Nuclear, Sparsity and Alpha may be zero, while Mu, Tolerance, Sigma and Tau must be strictly
// positive.
if(iterations<1||new[]{options.Nuclear,options.Sparsity,options.Mu,options.Tolerance,options.Alpha,options.Sigma,options.Tau}.Any(v=>!double.IsFinite(v))||Math.Min(options.Nuclear,Math.Min(options.Sparsity,options.Alpha))<0||Math.Min(options.Mu,Math.Min(options.Tolerance,Math.Min(options.Sigma,options.Tau)))<=0)throw new ArgumentException("Invalid structured options");
List<object> trace=[];var extra=new Dictionary<string,object>();string stop="iteration_limit";bool converged=false;Matrix<double> w,pred;
// The scale is the RMS of the data. An initial matrix is accepted only for ipsplru and must be
// n×batch and finite.
if(new[]{"adsplru","ipsplru","lrspilt"}.Contains(options.Method)){var originalA=a;var originalY=y;double scale=y.FrobeniusNorm()/Math.Sqrt(m*batch);extra["rms_scale"]=scale;if(initial!=null&&(options.Method!="ipsplru"||initial.GetLength(0)!=n||initial.GetLength(1)!=batch||initial.Cast<double>().Any(v=>!double.IsFinite(v))))throw new ArgumentException("Only IPSpLRU accepts a finite initial matrix");w=M.Dense(n,batch);
// Dividing both A and Y by the same scale leaves W in original units. The identity shift is 1 for
// ipsplru but 3 for the splitting schemes, because their W step adds three copies of W to AᵀA. The
// ipsplru loop alternates Shrink and a nonnegative reweighted soft threshold and always runs its
// full budget.
if(scale==0)stop="zero_data";else{a/=scale;y/=scale;var chol=(a.TransposeThisAndMultiply(a)+(options.Method=="ipsplru"?1:3)*M.DenseIdentity(n)).Cholesky();w=chol.Solve(a.TransposeThisAndMultiply(y));if(options.Method=="ipsplru"){var v=initial==null?M.Dense(n,batch):M.DenseOfArray(initial);var start=w.Clone();for(int iter=1;iter<=iterations;iter++){var old=v;w=Shrink(start+chol.Solve(v),options.Nuclear);w=w.Map(value=>Math.Max(0,Math.Sign(value)*Math.Max(Math.Abs(value)-options.Sparsity/(Math.Abs(value)+Eps),0)));v=w;trace.Add(new{iteration=iter,ratio=(w-old).FrobeniusNorm()/Math.Max(w.FrobeniusNorm(),Tiny)});}stop="fixed_budget_completed";}else{
// Splits are z0=AW and z1..z3=W, with scaled duals d. The threshold is 0.5·tolerance·sqrt of the
// total split entry count (m+3n)·batch.
var z=new[]{a*w,w.Clone(),w.Clone(),w.Clone()};var d=z.Select(v=>M.Dense(v.RowCount,v.ColumnCount)).ToArray();double mu=options.Mu,p=double.PositiveInfinity,q=double.PositiveInfinity,threshold=.5*Math.Sqrt((3*n+m)*batch)*options.Tolerance;
// A snapshot is taken on iterations 1, 11, 21 and so on, for the residual balancing below.
for(int iter=1;iter<=iterations;iter++){var snapshot=iter%10==1?z.Select(v=>v.Clone()).ToArray():null;var oldX=w.Clone();w=chol.Solve(a.TransposeThisAndMultiply(z[0]+d[0])+z[1]+d[1]+z[2]+d[2]+z[3]+d[3]);var axw=a*w;
// Each split takes its own proximal step: a data-fit average, a nuclear shrink, a soft threshold
// and a nonnegative projection. The threshold is reweighted by 1/(|v|+Eps) for adsplru and plain
// for lrspilt.
z[0]=(y+mu*(axw-d[0]))/(1+mu);z[1]=Shrink(w-d[1],options.Nuclear/mu);z[2]=(w-d[2]).Map(v=>Math.Sign(v)*Math.Max(Math.Abs(v)-(options.Method=="adsplru"?options.Sparsity/mu/(Math.Abs(v)+Eps):options.Sparsity/mu),0));z[3]=(w-d[3]).Map(v=>Math.Max(0,v));
var models=new[]{axw,w,w,w};for(int j=0;j<4;j++)d[j]+=z[j]-models[j];
// p and q are refreshed only on snapshot iterations, so between snapshots the trace and stop test
// reuse older values. Doubling mu while halving d, or the reverse, keeps the product mu·d fixed.
if(snapshot!=null){p=Math.Sqrt(Enumerable.Range(0,4).Sum(j=>Math.Pow((z[j]-models[j]).FrobeniusNorm(),2)));q=Math.Sqrt(Enumerable.Range(0,4).Sum(j=>Math.Pow((z[j]-snapshot[j]).FrobeniusNorm(),2)));var ratio=p>10*q?2:q>10*p?.5:1;mu*=ratio;d=d.Select(v=>v/ratio).ToArray();}
double r=(w-oldX).FrobeniusNorm()/Math.Max(w.FrobeniusNorm(),Tiny);trace.Add(new{iteration=iter,primal=p,dual=q,iterateRatio=r,mu});
// && binds tighter than ||. lrspilt cannot stop before 20% of its budget is used. These paths
// leave converged false.
if(options.Method=="adsplru"&&Math.Max(p,q)<=threshold||options.Method=="lrspilt"&&r<options.Tolerance&&iter>.2*iterations){stop="legacy_stop";break;}}w=w.Map(value=>Math.Max(0,value));}}
// The prediction uses the unscaled dictionary, which is valid because W was never rescaled.
a=originalA;y=originalY;pred=a*w;}
else if(options.Method=="pdhgm2"){if(options.Alpha<=0||options.Sigma*options.Tau>1.00000000000001)throw new ArgumentException("Invalid PDHGM2 steps");
// W starts at all ones. The factor solves the primal step for the objective ½·alpha·‖AW−Y‖² +
// sum(W) over W ≥ 0.
w=M.Dense(n,batch,1);var w_=w.Clone();var p=M.Dense(n,batch);var chol=(M.DenseIdentity(n)+options.Tau*options.Alpha*a.TransposeThisAndMultiply(a)).Cholesky();var rhsFixed=options.Tau*options.Alpha*a.TransposeThisAndMultiply(y);var active=Enumerable.Repeat(true,batch).ToArray();var columnIterations=new int[batch];
// Clamping the dual to [−1,1] handles the sum(W) term. Columns freeze once their relative change
// is at or below Tolerance, and the trace keeps the worst change per sweep.
for(int iter=1;iter<=iterations;iter++){double worst=0;for(int j=0;j<batch;j++)if(active[j]){var oldColumn=w.Column(j);var pColumn=(p.Column(j)+options.Sigma*w_.Column(j)).Map(v=>Math.Clamp(v,-1,1));p.SetColumn(j,pColumn);var xColumn=chol.Solve(oldColumn-options.Tau*pColumn+rhsFixed.Column(j)).Map(v=>Math.Max(0,v));w.SetColumn(j,xColumn);var change=(xColumn-oldColumn).L2Norm()/Math.Max(oldColumn.L2Norm(),Tiny);w_.SetColumn(j,2*xColumn-oldColumn);columnIterations[j]++;active[j]=change>options.Tolerance;worst=Math.Max(worst,change);}trace.Add(worst);if(!active.Any(v=>v)){stop="iterate_stable";break;}}
// The KKT value is the ∞-norm of the projected-gradient residual W − max(0, W − grad), which is
// zero exactly at a constrained minimiser.
pred=a*w;var grad=options.Alpha*a.TransposeThisAndMultiply(pred-y)+M.Dense(n,batch,1);var kkt=Enumerable.Range(0,batch).Select(j=>(w.Column(j)-(w.Column(j)-grad.Column(j)).Map(v=>Math.Max(0,v))).InfinityNorm()).ToArray();extra["kkt"]=kkt;extra["column_iterations"]=columnIterations;extra["objective"]=Enumerable.Range(0,batch).Select(j=>.5*options.Alpha*Math.Pow((pred.Column(j)-y.Column(j)).L2Norm(),2)+w.Column(j).Sum()).ToArray();
converged=kkt.Max()<=options.Tolerance;}
else if(options.Method=="ilt_julia"){var z=baseline??Enumerable.Repeat(1.0,m).ToArray();if(z.Length!=m||z.Any(v=>!double.IsFinite(v))||z.Sum(v=>v*v)+options.Alpha*options.Alpha==0)throw new ArgumentException("Invalid whitened baseline");var augmented=M.Dense(m+n+1,n+1,(i,j)=>i<m?(j==0?z[i]:a[i,j-1]):(i-m==j?options.Alpha:0));var rhs=M.Dense(m+n+1,batch,(i,j)=>i<m?y[i,j]:0);var b=augmented.Column(0);var beta=b.DotProduct(b);var baselineDesign=augmented.SubMatrix(0,augmented.RowCount,1,n);var unconstrainedDesign=baselineDesign-b.OuterProduct(baselineDesign.TransposeThisAndMultiply(b))/beta;var unconstrainedRhs=rhs-b.OuterProduct(rhs.TransposeThisAndMultiply(b))/beta;w=Solvers.Nnls(unconstrainedDesign,unconstrainedRhs);var offset=(rhs-baselineDesign*w).TransposeThisAndMultiply(b)/beta;extra["baseline"]=offset.ToArray();pred=a*w+Vector<double>.Build.DenseOfArray(z).OuterProduct(offset);extra["objective"]=Enumerable.Range(0,batch).Select(j=>Math.Pow((pred.Column(j)-y.Column(j)).L2Norm(),2)+options.Alpha*options.Alpha*(w.Column(j).DotProduct(w.Column(j))+offset[j]*offset[j])).ToArray();stop="nnls_complete";}
else throw new ArgumentException("Unknown structured method");
// The iteration count is the trace length, so the zero_data and ilt_julia paths report 0.
extra["method"]=options.Method;extra["truth_used"]=false;return new StructuredResult(w.ToArray(),pred.ToArray(),(pred-y).ToArray(),trace.ToArray(),stop,converged,trace.Count,stopwatch.Elapsed.TotalSeconds,extra);}
/// <summary>
/// The default exponents run from 1.0 to 2.0 in steps of 0.05, and every exponent must lie in
/// [1,2].
/// </summary>
public static StructuredResult[] TailoredNorm(double[,] dictionary,double[,] data,double tau=2e-6,int maxIterations=100,double[] pValues=null,double pinvCutoff=2e8){var (d,y)=Inputs(dictionary,data);var p=pValues??Enumerable.Range(0,21).Select(i=>1+i/20.0).ToArray();if(!double.IsFinite(tau)||tau<=0||maxIterations<1||!double.IsFinite(pinvCutoff)||pinvCutoff<0||p.Length<1||p.Any(v=>!double.IsFinite(v)||v<1||v>2))throw new ArgumentException("Invalid TailoredNorm options");var result=new List<StructuredResult>();
// Each column starts from Dᵀy and repeats z = W·Dᵀ·(D·W·Dᵀ+I)⁺·y with W = diag(|z|^(2−p))/tau.
// Only singular values above pinvCutoff are inverted, and there is no convergence test.
foreach(var power in p){var stopwatch=Stopwatch.StartNew();var x=M.Dense(d.ColumnCount,y.ColumnCount);for(int j=0;j<y.ColumnCount;j++){var z=d.TransposeThisAndMultiply(y.Column(j));for(int iter=0;iter<maxIterations;iter++){var weights=z.Map(v=>(power==1?Math.Abs(v)+Eps:Math.Pow(Math.Abs(v+Eps),2-power))/tau);var db=d*M.DiagonalOfDiagonalVector(weights);var svd=(db*d.Transpose()+M.DenseIdentity(d.RowCount)).Svd(true);var pinv=svd.VT.Transpose()*M.DiagonalOfDiagonalVector(svd.S.Map(v=>v>pinvCutoff?1/v:0))*svd.U.Transpose();z=db.TransposeThisAndMultiply(pinv*y.Column(j)).Map(v=>Math.Max(0,v));}x.SetColumn(j,z);}
// Each exponent produces its own result with its own timing, an empty trace and converged set to
// false.
var prediction=d*x;result.Add(new StructuredResult(x.ToArray(),prediction.ToArray(),(prediction-y).ToArray(),[],"fixed_budget_completed",false,maxIterations,stopwatch.Elapsed.TotalSeconds,new(){["p"]=power,["pinv_cutoff"]=pinvCutoff,["truth_used"]=false}));}return result.ToArray();}
}
/// <summary>
/// Prediction is typed as Array so that it can carry any rank, and StoppingRule defaults to a note
/// that the stop is objective stagnation.
/// </summary>
public sealed record TensorNResult(double[][,] Factors,Array Prediction,double Objective,bool Converged,int Iterations,double Seconds,double[]Trace,string StoppingRule="objective stagnation, not a stationarity certificate");
