/*
 * Fits multi-component exponential diffusion decays to a data matrix whose rows follow the b
 * values, giving each component a diffusion coefficient and a spectrum. FitVp searches log
 * diffusion values with a clamped, budget-limited Nelder–Mead, while Profile solves the linear
 * spectra at each trial point (variable projection). SelectDiscrete runs FitVp for growing
 * component counts and keeps the best information-criterion score. Decra instead takes decay rates
 * in one step from the eigenvalues of a shifted-row operator, and Mcr alternates least-squares
 * solves for decays and spectra.
 */
using System.Diagnostics;
using System.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
namespace DiffusionInversion;
public static class Components {
 static readonly MatrixBuilder<double> M=Matrix<double>.Build;
 /// <summary>
 /// Returns the best vertex found, whether the tolerance test passed, and how many evaluations were
 /// spent.
 /// </summary>
 internal static (double[] minimum,double value,bool converged,int count) NelderMead(Func<double[],double> fun,double[] initial,double lo,double hi,int budget,double tolerance){
  // Every point is clamped into [lo, hi]; once the budget is spent, Fun returns +infinity without
  // calling fun.
  int n=initial.Length;int count=0;double Fun(double[] x){ if(count>=budget)return double.PositiveInfinity;count++;return fun(x);} double[] P(double[] x)=>x.Select(v=>Math.Clamp(v,lo,hi)).ToArray();
  var simplex=new double[n+1][];var values=new double[n+1];if(budget<n+1)throw new ArgumentException("Budget must include initial simplex");simplex[0]=P(initial);values[0]=Fun(simplex[0]);
  // Each extra vertex moves one coordinate by 5% of the range; if clamping at hi cancels the move,
  // it steps down instead, so the simplex never collapses.
  for(int i=0;i<n;i++){simplex[i+1]=(double[])simplex[0].Clone();simplex[i+1][i]=Math.Clamp(simplex[i+1][i]+.05*(hi-lo),lo,hi);if(simplex[i+1][i]==simplex[0][i])simplex[i+1][i]-=.05*(hi-lo);values[i+1]=Fun(simplex[i+1]);}
  // Sorting by value then index keeps the order deterministic on ties, so simplex[0] is best and
  // simplex[n] is worst.
  bool conv=false;while(count<budget){var order=Enumerable.Range(0,n+1).OrderBy(i=>values[i]).ThenBy(i=>i).ToArray();simplex=order.Select(i=>simplex[i]).ToArray();values=order.Select(i=>values[i]).ToArray();
   // Stops only when values agree relative to the best (at least in absolute terms near zero) and
   // every vertex lies within sqrt(tolerance) of the best in each coordinate.
   double spread=values.Max()-values.Min(),size=simplex.Skip(1).Max(x=>x.Zip(simplex[0]).Max(z=>Math.Abs(z.First-z.Second)));if(spread<=tolerance*Math.Max(1,Math.Abs(values[0]))&&size<=Math.Sqrt(tolerance)){conv=true;break;}
   // Expand(f) moves from the centroid of the n best vertices away from the worst: f=1 reflects, 2
   // expands, 0.5 contracts outside, -0.5 contracts inside.
   double[] center=Enumerable.Range(0,n).Select(j=>simplex.Take(n).Average(x=>x[j])).ToArray();double[] Expand(double f)=>P(center.Zip(simplex[n]).Select(z=>z.First+f*(z.First-z.Second)).ToArray());
   double[] r=Expand(1);double rv=Fun(r);
   // Expansion is tried only when the reflection beats the current best; the better of the two
   // replaces the worst.
   if(rv<values[0]){double[] e=Expand(2);double ev=Fun(e);simplex[n]=ev<rv?e:r;values[n]=Math.Min(ev,rv);}
   else if(rv<values[n-1]){simplex[n]=r;values[n]=rv;}
   else{double[] c=rv<values[n]?Expand(.5):Expand(-.5);double cv=Fun(c);if(cv<Math.Min(rv,values[n])){simplex[n]=c;values[n]=cv;}else for(int i=1;i<=n;i++){simplex[i]=P(simplex[i].Zip(simplex[0]).Select(z=>(z.First+z.Second)/2).ToArray());values[i]=Fun(simplex[i]);}}
  }
  // The budget can run out mid-step, so the best is found again rather than read from index 0.
  int b=Array.IndexOf(values,values.Min());return (simplex[b],values[b],conv,count);
 }
 /// <summary>
 /// Searches in natural-log space, so MinimumD and MaximumD must be positive for the bounds to be
 /// finite.
 /// </summary>
 public static FitResult FitVp(DiffusionProblem p,VpOptions options=null){var o=options??new VpOptions();var t=Stopwatch.StartNew();int c=o.Components;double lo=Math.Log(o.MinimumD),hi=Math.Log(o.MaximumD);
  if(c<1||lo>=hi||!double.IsFinite(lo)||!double.IsFinite(hi)||o.Starts<1||o.HybridWeight<0||o.HybridWeight>1||o.Tolerance<=0||!new[]{"vp","score","outscore","hyscore"}.Contains(o.Method))throw new ArgumentException("Invalid VP configuration");
  // Fixed diffusion values are appended to every trial and are not optimized.
  double[] fixedD=o.FixedDiffusion??Array.Empty<double>();if(fixedD.Any(x=>!double.IsFinite(x)||x<=0))throw new ArgumentException("Invalid fixed diffusion");
  (double value,double[] logs,bool converged)best=(double.PositiveInfinity,null,false);int total=0;var particulars=new List<object>();
  // Starts are shifted symmetrically; for Starts=3 the shifts are -0.04, 0 and +0.04, so with two
  // components the first start sits at fractions 1/3-0.04 and 2/3-0.04 of the log range. Only
  // start 0 may use o.Initial.
  for(int s=0;s<o.Starts;s++){double shift=(s-(o.Starts-1)/2.0)*.12/o.Starts;double[] initial=s==0&&o.Initial!=null?o.Initial.Select(v=>Math.Log(v)).ToArray():Enumerable.Range(0,c).Select(j=>lo+(hi-lo)*Math.Clamp((j+1.0)/(c+1)+shift,.001,.999)).ToArray();if(initial.Length!=c||initial.Any(v=>!double.IsFinite(v)||v<lo||v>hi))throw new ArgumentException("Invalid initial diffusion");
   // total sums evaluations across all starts; only the lowest cost is kept.
   var r=NelderMead(v=>Profile(v,fixedD,p,o).cost,initial,lo,hi,o.MaxEvaluations,o.Tolerance);total+=r.count;particulars.Add(new{start=s,value=r.value,converged=r.converged,evaluations=r.count});if(r.value<best.value)best=(r.value,r.minimum,r.converged);}
  // Re-running Profile at the best point restores the spectra, then all components, including
  // fixed ones, are sorted by ascending diffusion.
  var final=Profile(best.logs,fixedD,p,o);var order=Enumerable.Range(0,final.all.Length).OrderBy(i=>final.all[i]).ToArray();var diff=order.Select(i=>final.all[i]).ToArray();
  var spectra=M.Dense(order.Length,p.Y.ColumnCount,(i,j)=>final.A[order[i],j]);var isolated=M.Dense(p.Y.RowCount,order.Length,(i,j)=>final.D[i,order[j]]);
  return Solvers.Result(p,o.Method,diff,spectra,isolated,final.cost,best.converged,total,t,new Dictionary<string,object>{["starts"]=particulars,["whitened_rss"]=final.rss,["fixed_order"]=c,["engine"]="bounded native Nelder-Mead variable projection"});}
 public static FitResult SelectDiscrete(DiffusionProblem p,int maximumComponents=4,VpOptions options=null,string criterion="bic"){
  if(maximumComponents<1||!new[]{"bic","aic","aicc"}.Contains(criterion))throw new ArgumentException("Invalid order selection");var rows=new List<(double score,FitResult fit)>();int nd=p.Y.RowCount*p.Y.ColumnCount;
  // k counts one diffusion plus one spectrum value per column for each component; BIC adds
  // k·ln(nd), AIC adds 2k, and AICc adds 2k(k+1)/(nd−k−1), or infinity when nd ≤ k+1.
  for(int n=1;n<=maximumComponents;n++){var res=FitVp(p,(options??new VpOptions()) with{Components=n});double k=n*(1+p.Y.ColumnCount);double score=(double)res.Diagnostics["whitened_rss"]+(criterion=="bic"?k*Math.Log(nd):2*k);if(criterion=="aicc")score+=nd>k+1?2*k*(k+1)/(nd-k-1):double.PositiveInfinity;rows.Add((score,res));}
  // The chosen fit's diagnostics gain every candidate's score and the summed "seconds" of all
  // candidates before the method name is replaced.
  var b=rows.MinBy(x=>x.score).fit;b.Diagnostics["models"]=rows.Select(x=>new{d=x.fit.Diffusion.Length,score=x.score,converged=x.fit.Converged}).ToArray();b.Diagnostics["seconds"]=rows.Sum(x=>(double)x.fit.Diagnostics["seconds"]);return b with{Method="discrete_selection"};}
 public static FitResult Decra(DiffusionProblem p,int components=2){var t=Stopwatch.StartNew();int nr=p.Y.RowCount,nc=p.Y.ColumnCount,a=components;double db=p.B[1]-p.B[0];
   // The rank must leave at least one row shift, and the b spacing must be uniform to a relative
   // 1e-8, since each eigenvalue is read as the decay over one step db.
   if(a<1||a>Math.Min(nr-1,nc)||db<=0||p.B.Zip(p.B.Skip(1)).Any(z=>Math.Abs(z.Second-z.First-db)>1e-8*Math.Abs(db)))throw new ArgumentException("DECRA requires uniform increasing b and valid rank");
   if(p.Covariance!=null||p.Sigma.Distinct().Count()!=1)throw new ArgumentException("DECRA does not accept arbitrary whitening");
   // y1 drops the last row and y2 the first, so y2 ≈ y1 advanced by one b step.
   var y1=p.Y.SubMatrix(0,nr-1,0,nc);var y2=p.Y.SubMatrix(1,nr-1,0,nc);var s=y1.Svd(true);var u=s.U.SubMatrix(0,nr-1,0,a);var v=s.VT.Transpose().SubMatrix(0,nc,0,a);
   // Rejects a rank whose smallest kept singular value is at rounding-noise level relative to the
   // largest.
   if(s.S[a-1]<=2.22e-16*Math.Max(nr,nc)*s.S[0])throw new InvalidOperationException("DECRA singular rank");
   // The reduced operator's eigenvalues are per-step decay factors exp(−D·db).
   var core=M.Diagonal(a,a,i=>1/s.S[i]);var e=(u.Transpose()*y2*v*core).Evd();
   if(e.EigenValues.Any(z=>Math.Abs(z.Imaginary)>1e-8||z.Real<=0||z.Real>=1))throw new InvalidOperationException("DECRA nonphysical eigenvalues");
   // Eigenvector scale is arbitrary, so a least-squares fit of the decays to y1's row sums sets
   // each component's amplitude.
   var eigen=e.EigenValues.Select(z=>z.Real).ToArray();var q=e.EigenVectors;var spectra=(v*core*q).PseudoInverse();var decays=u*q;var rhs=y1.RowSums();var scale=decays.Svd(true).Solve(rhs);
   if(scale.Any(z=>Math.Abs(z)<1e-15))throw new InvalidOperationException("DECRA zero spectral scale");
   // Decays and spectra are scaled inversely, so their product is unchanged.
   for(int j=0;j<a;j++){decays.SetColumn(j,decays.Column(j)*scale[j]);spectra.SetRow(j,spectra.Row(j)/scale[j]);}   
   // Estimates each decay on all nr rows: interior rows average the row's own value with the
   // previous row times the eigenvalue, and the last row is extrapolated.
   var predicted=M.Dense(nr,a,(i,j)=>i==0?decays[0,j]:i==nr-1?decays[nr-2,j]*eigen[j]:(decays[i,j]+decays[i-1,j]*eigen[j])/2);
   // Example: eigenvalue 0.5 with db=100 gives D = ln2/100 ≈ 0.00693. Each spectrum is then
   // rescaled by the least-squares ratio of the pure exponential to the estimated decay.
   var diff=eigen.Select(z=>-Math.Log(z)/db).ToArray();var shape=Solvers.Kernel(p.B,diff);for(int j=0;j<a;j++){var shapeCol=shape.Column(j);var ratio=shapeCol.DotProduct(predicted.Column(j))/shapeCol.DotProduct(shapeCol);spectra.SetRow(j,spectra.Row(j)*ratio);}
   var order=Enumerable.Range(0,a).OrderBy(i=>diff[i]).ToArray();double[] d=order.Select(i=>diff[i]).ToArray();var dv=M.Dense(a,nc,(i,j)=>spectra[order[i],j]);var w=Solvers.Kernel(p.B,d);
   // Reports convergence with one evaluation, as the method is direct and not iterative.
   return Solvers.Result(p,"decra",d,dv,w,Solvers.SumSquares(w*dv-p.Y),true,1,t,new Dictionary<string,object>{["nonnegative_spectra"]=dv.Enumerate().All(x=>x>=0)});}
 public static DecompositionResult Mcr(DiffusionProblem p,int rank=2,int maximumIterations=500,double tolerance=1e-8,bool positiveDecays=true,bool positiveSpectra=true,bool forceExponential=false,double minimumD=1e-12,double maximumD=1e-8){
  // Rank must not exceed either dimension of Y.
  var timer=Stopwatch.StartNew();if(rank<1||rank>Math.Min(p.Y.RowCount,p.Y.ColumnCount))throw new ArgumentException("Invalid MCR rank");if(p.Covariance!=null||p.Sigma.Distinct().Count()!=1)throw new ArgumentException("MCR requires isotropic scalar noise in this port");
  // Spread component start positions logarithmically.
  double[] diff=Enumerable.Range(1,rank).Select(j=>Math.Exp(Math.Log(minimumD)+(Math.Log(maximumD)-Math.Log(minimumD))*j/(rank+1))).ToArray();var decays=Solvers.Kernel(p.B,diff);Matrix<double> spectra=positiveSpectra?Solvers.Nnls(decays,p.Y):decays.Svd(true).Solve(p.Y);double old=double.PositiveInfinity;double residual=0;bool converged=false;int iteration=1;
  // Each sweep solves decays from the current spectra by transposing the problem, optionally under
  // nonnegativity.
  for(;iteration<=maximumIterations;iteration++){decays=(positiveDecays?Solvers.Nnls(spectra.Transpose(),p.Y.Transpose()):spectra.Transpose().Svd(true).Solve(p.Y.Transpose())).Transpose();
   // forceExponential replaces each decay column with the prediction of a single-component fit, so
   // columns become pure exponentials within the D bounds.
   if(forceExponential)for(int j=0;j<rank;j++){var strict=FitVp(new DiffusionProblem(p.B,decays.Column(j).ToColumnMatrix().ToArray()),new VpOptions(Components:1,MinimumD:minimumD,MaximumD:maximumD,Starts:1,Method:"vp"));decays.SetColumn(j,M.DenseOfArray(strict.Prediction).Column(0));}
   spectra=positiveSpectra?Solvers.Nnls(decays,p.Y):decays.Svd(true).Solve(p.Y);
   // Decay columns are scaled to unit norm, with the norm moved into the spectra; the 1e-30 floor
   // avoids dividing by zero on an empty column.
   for(int j=0;j<rank;j++){double n=Math.Max(decays.Column(j).L2Norm(),1e-30);decays.SetColumn(j,decays.Column(j)/n);spectra.SetRow(j,spectra.Row(j)*n);}
   // Stops when the residual changes by at most tolerance relative to the previous one, or
   // absolutely below 1.
   residual=Solvers.SumSquares(decays*spectra-p.Y);if(double.IsFinite(old)&&Math.Abs(old-residual)<=tolerance*Math.Max(1,old)){converged=true;break;}old=residual;}
  // If the loop never breaks, iteration ends at maximumIterations+1, so Math.Min reports the true
  // count.
  return new DecompositionResult("mcr_als",decays.ToArray(),spectra.ToArray(),(decays*spectra).ToArray(),residual,converged,Math.Min(iteration,maximumIterations),
   new Dictionary<string,object>{["seconds"]=timer.Elapsed.TotalSeconds,["warning"]="Algebraic factors are not identified molecules"});}
  static (double cost,double[] all,Matrix<double> A,Matrix<double> D,double rss) Profile(double[] logs,double[] fixedD,DiffusionProblem p,VpOptions o){
   // With Nug set, the kernel is exp(−Σ Nug[q]·(b·D)^(q+1)); Nug={1} reproduces the plain
   // exponential. The linear spectra X are solved against the whitened kernel, and the cost
   // defaults to half the whitened residual.
   double[] all=logs.Select(Math.Exp).Concat(fixedD).ToArray();var raw=Solvers.Kernel(p.B,all);if(o.Nug!=null)raw=M.Dense(p.B.Length,all.Length,(i,j)=>Math.Exp(-o.Nug.Select((v,q)=>v*Math.Pow(p.B[i]*all[j],q+1)).Sum()));var (W,Y)=p.Whiten(raw);Matrix<double> X=o.Positive?Solvers.Nnls(W,Y):W.Svd(true).Solve(Y);double rss=Solvers.SumSquares(W*X-Y),cost=.5*rss;
   // The score cost normalizes each absolute spectrum row to sum 1 and adds the pairwise overlaps
   // to the column count, so overlapping spectra cost more; a near-zero row returns a 1e100
   // penalty. hyscore blends this with rss by HybridWeight.
   if((o.Method=="outscore"||o.Method=="hyscore")&&all.Length>1){var A=X.Map(Math.Abs,MathNet.Numerics.LinearAlgebra.Zeros.AllowSkip);for(int j=0;j<all.Length;j++){double s=A.Row(j).Sum();if(s<1e-15)return(1e100,all,X,raw,rss);A.SetRow(j,A.Row(j)/s);}var G=A*A.Transpose();double e=X.ColumnCount+(G.Enumerate().Sum()-G.Trace())/2;cost=o.Method=="hyscore"?o.HybridWeight*rss+(1-o.HybridWeight)*e:e;}
   return(cost,all,X,raw,rss);}
}
