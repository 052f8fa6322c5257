/*
 * Fits each column of an observation matrix as a combination of dictionary columns, using one of
 * seven solvers chosen by name. Fit first checks the dictionary, the data, the options, an
 * optional warm start and optional row orders, and throws ArgumentException on any mismatch. It
 * then solves column by column, with each engine producing a coefficient vector, a trace and a
 * diagnostics dictionary. Coefficients are stacked into one matrix, while objectives and iteration
 * counts are summed over columns.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using System.Text.Json; using MathNet.Numerics.LinearAlgebra;
namespace DiffusionInversion {
 public static class LinearEngines {
  /// <summary>
  /// Eps is 2^-52, the double-precision machine epsilon, and is used only by the plss_r dependence
  /// test.
  /// </summary>
  static readonly MatrixBuilder<double> M=Matrix<double>.Build; static readonly VectorBuilder<double> V=Vector<double>.Build; static readonly double Eps=Math.Pow(2,-52);
  /// <summary>
  /// Clips negatives to zero, turning a dual or gradient-step vector into a nonnegative primal
  /// point.
  /// </summary>
  static Vector<double> Pos(Vector<double> x)=>x.Map(v=>Math.Max(0,v));
  /// <summary>
  /// Fisher–Yates shuffle driven by xorshift32 with shifts 13, 17 and 5. The state is advanced
  /// through ref, so each sweep gets a new order but the whole sequence repeats from the same seed.
  /// With n=1 the loop never runs and the state is left unchanged.
  /// </summary>
  static int[] Permutation(int n, ref uint state){var a=Enumerable.Range(0,n).ToArray();for(int i=n-1;i>0;i--){state^=state<<13;state^=state>>17;state^=state<<5;int j=(int)(state%(uint)(i+1));(a[i],a[j])=(a[j],a[i]);}return a;}
  /// <summary>
  /// When options is null, a default set selecting the kaczmarz engine is built.
  /// </summary>
  public static LinearResult Fit(double[,] dictionary,double[,] observations,LinearOptions options=null,double[,] initial=null,int[,] rowOrders=null){var watch=System.Diagnostics.Stopwatch.StartNew();options ??= new LinearOptions("kaczmarz",.001,500,1e-8,1,8,15,0,null,true,1,1e-5);
   Matrix<double> A=M.DenseOfArray(dictionary),Y=M.DenseOfArray(observations);int p=A.RowCount,n=A.ColumnCount;double lam=options.Regularization,eps=options.Tolerance;string method=options.Method;
   if(p==0||n==0||Y.RowCount!=p||Y.ColumnCount==0||A.Enumerate().Concat(Y.Enumerate()).Any(v=>!double.IsFinite(v)))throw new ArgumentException("Finite compatible dictionary and data required");
   // P must lie in [0,2], Tolerance and Epsilon must be strictly positive, and every count must be
   // at least 1.
   if(!(new[]{"kaczmarz","l1_ls_nonnegative","l1_ls","flint_fista","plss_r","omp","irls"}).Contains(method)||(new[]{lam,eps,options.NoiseRadius,options.P,options.Epsilon}.Any(v=>!double.IsFinite(v))||lam<0||eps<=0||options.NoiseRadius<0||options.P<0||options.P>2||options.Epsilon<=0||options.MaxIterations<1||options.BlockSize<1||options.InnerIterations<1))throw new ArgumentException("Invalid linear engine options");
   // Kaczmarz and IRLS divide by or add lam, and the l1_ls barrier start uses 1/lam, so zero is
   // rejected for these methods.
   if(new[]{"kaczmarz","l1_ls","l1_ls_nonnegative","irls"}.Contains(method)&&lam<=0)throw new ArgumentException("Positive regularization required");
   // Sparsity defaults to min(p,n) and is only consulted by omp.
   int s=options.Sparsity??Math.Min(p,n);if(s<1||s>n)throw new ArgumentException("Invalid sparsity");
   // Each of the MaxIterations rows must be a permutation of 0..p-1, which is checked by sorting
   // and comparing to the identity range.
   if(rowOrders!=null){if(method!="kaczmarz"||rowOrders.GetLength(0)!=options.MaxIterations||rowOrders.GetLength(1)!=p)throw new ArgumentException("Invalid row permutations");for(int i=0;i<options.MaxIterations;i++)if(!Enumerable.Range(0,p).Select(j=>rowOrders[i,j]).OrderBy(v=>v).SequenceEqual(Enumerable.Range(0,p)))throw new ArgumentException("Invalid row permutation");}
   // A warm start is accepted only for plss_r and flint_fista, and flint_fista additionally
   // requires it to be nonnegative.
   Matrix<double>? init=initial==null?null:M.DenseOfArray(initial);if(init!=null&&(!(new[]{"plss_r","flint_fista"}).Contains(method)||init.RowCount!=n||init.ColumnCount!=Y.ColumnCount||init.Enumerate().Any(v=>!double.IsFinite(v)||(method=="flint_fista"&&v<0))))throw new ArgumentException("Invalid initialization");
   Matrix<double> xs=M.Dense(n,Y.ColumnCount);var traces=new List<Dictionary<string,object?>>();double total=0;int iter=0;bool ok=true;
   // x starts at the warm start column or at zero, and status stays "iteration_limit" unless an
   // engine sets it.
   for(int k=0;k<Y.ColumnCount;k++){Vector<double> target=Y.Column(k),x=init?.Column(k)??V.Dense(n);var trace=new List<object?>();string status="iteration_limit";double dual=0,obj=0;int it=0;var extra=new Dictionary<string,object?>();
    // Dual coordinate ascent: u holds one dual value per data row, z = Aᵀu, and the primal point
    // is Pos(z)/lam. A seed of 0 is replaced because a xorshift state of zero stays zero forever.
    if(method=="kaczmarz"){Vector<double> u=V.Dense(p),z=V.Dense(n);uint state=options.Seed==0?2463534242u:options.Seed;bool ls=false;double primal=0;
     for(it=1;it<=options.MaxIterations;it++){var order=rowOrders==null?Permutation(p,ref state):Enumerable.Range(0,p).Select(j=>rowOrders[it-1,j]).ToArray();
      // Rows are taken in blocks of BlockSize from the sweep order, so the last block may be
      // shorter. G, alpha and b are that block's rows, duals and targets.
      for(int start=0;start<p;start+=options.BlockSize){var idx=order.Skip(start).Take(options.BlockSize).ToArray();var G=M.Dense(idx.Length,n,(i,j)=>A[idx[i],j]);var alpha=V.Dense(idx.Length,i=>u[idx[i]]);var b=V.Dense(idx.Length,i=>target[idx[i]]);
       // Semismooth Newton on the block dual. f is its gradient, and H is the identity plus G_j
       // G_jᵀ/lam for each column whose z_j ≥ 0, the active set of the clipped map.
       for(int inner=0;inner<options.InnerIterations;inner++){var x0=Pos(z)/lam;var f=alpha-b+G*x0;if(f.InfinityNorm()<=eps*.01)break;var H=M.DenseIdentity(idx.Length);for(int j=0;j<n;j++)if(z[j]>=0)H+=G.Column(j).OuterProduct(G.Column(j))/lam;
        var d=H.Solve(-f);var dr=G.TransposeThisAndMultiply(d);double phi=.5*alpha.DotProduct(alpha)-b.DotProduct(alpha)+.5*lam*x0.DotProduct(x0);double mu=1;bool good=false;
        // Armijo backtracking with up to 45 halvings of mu. z moves by μ·Gᵀd together with alpha,
        // so it stays equal to Aᵀu for the block.
        for(int ls0=0;ls0<45;ls0++){var an=alpha+mu*d;var zn=z+mu*dr;var xn=Pos(zn)/lam;double val=.5*an.DotProduct(an)-b.DotProduct(an)+.5*lam*xn.DotProduct(xn);if(val<=phi+1e-4*mu*f.DotProduct(d)+1e-14*Math.Max(1,Math.Abs(phi))){good=true;alpha=an;z=zn;break;}mu*=.5;}
        // A failed line search sets the flag and stops the inner loop, but the block's current
        // duals are still written back.
        if(!good){ls=true;break;}}for(int j=0;j<idx.Length;j++)u[idx[j]]=alpha[j];}
      // z is rebuilt from the full u after each sweep. At the optimum u = target − Ax, so half of
      // ‖res+u‖² is the stopping measure, relative to max(1, primal).
      z=A.TransposeThisAndMultiply(u);x=Pos(z)/lam;var res=A*x-target;primal=.5*res.DotProduct(res)+.5*lam*x.DotProduct(x);double dual2=.5*(res+u).DotProduct(res+u);trace.Add(new{iteration=it,objective=primal,dual=dual2});if(dual2<=eps*Math.Max(1,primal)){status="converged";break;}}
     // it is clamped because the for-loop leaves it at MaxIterations+1 when no break occurs.
     it=Math.Min(it,options.MaxIterations);dual=target.DotProduct(u)-.5*u.DotProduct(u)-.5/lam*Pos(z).DotProduct(Pos(z));extra["dual_bound"]=dual;extra["primal_dual_gap"]=primal-dual;extra["line_search_failed"]=ls;extra["row_policy"]=rowOrders==null?"xorshift32 Fisher-Yates":"explicit permutations";
    } else if(method=="l1_ls"||method=="l1_ls_nonnegative"){
     // Log-barrier interior point. The signed form keeps |x_j| < u_j and the nonnegative form
     // keeps x_j > 0. The barrier weight t starts at min(max(1,1/lam), n/0.001), so lam=0.01 and
     // n=10 give min(100, 10000) = 100. q is the Hessian 2AᵀA of the residual term.
     bool signedInput=method=="l1_ls";x=signedInput?V.Dense(n):V.Dense(n,1);var u=V.Dense(n,1);double t=Math.Min(Math.Max(1,1/lam),n/.001),pi=1,fBound=double.PositiveInfinity;var q=2*A.TransposeThisAndMultiply(A);
     // f2 is scaled so AᵀF2 satisfies the dual constraint, giving a valid lower bound. dual keeps
     // the running maximum starting from 0, and the gap is obj − dual. t only grows, at most
     // doubling, and only after a step with pi ≥ 0.5.
     for(it=0;it<=options.MaxIterations;it++){var r=A*x-target;var f2=2*r;var atr=A.TransposeThisAndMultiply(f2);double m=signedInput?atr.AbsoluteMaximum():Math.Max(0,-atr.Minimum());if(m>lam)f2*=lam/m;dual=Math.Max(dual,-.25*f2.DotProduct(f2)-f2.DotProduct(target));obj=r.DotProduct(r)+lam*x.L1Norm();fBound=obj-dual;trace.Add(new{iteration=it,objective=obj,gap=fBound});if(fBound<=eps*Math.Max(1,Math.Abs(dual))){status="converged";break;}if(it==options.MaxIterations)break;if(pi>=.5)t=Math.Max(Math.Min((signedInput?2:1)*n*2/Math.Max(fBound,1e-300),2*t),t);
      // Dense 2n×2n Newton system in (x,u), where d1 and d2 are the barrier Hessian blocks
      // coupling x_j and u_j. backup is the barrier objective at the current point.
      Vector<double> vn=V.Dense(n);Vector<double> dx;if(signedInput){var um=u-x;var up=u+x;var d1=V.Dense(n,j=>1/Math.Pow(um[j],2)+1/Math.Pow(up[j],2))/t;var d2=V.Dense(n,j=>-1/Math.Pow(um[j],2)+1/Math.Pow(up[j],2))/t;var gradx=2*A.TransposeThisAndMultiply(r);var w=V.Dense(2*n,j=>j<n?gradx[j]+(1/um[j]-1/up[j])/t:lam-(1/um[j-n]+1/up[j-n])/t);var h=M.Dense(2*n,2*n,(i,j)=>i<n&&j<n?q[i,j]:0);for(int j=0;j<n;j++){h[j,j]+=d1[j];h[n+j,n+j]=d1[j];h[j,n+j]=h[n+j,j]=d2[j];}var solution=h.Solve(-w);dx=solution.SubVector(0,n);vn=solution.SubVector(n,n);var backup=r.DotProduct(r)+lam*u.Sum()-(um.Map(Math.Log).Sum()+up.Map(Math.Log).Sum())/t;pi=1;Vector<double> xn=x,un=u;bool good=false;
       // Halves pi up to 100 times until the trial point is strictly feasible and satisfies the
       // sufficient-decrease test with constant 0.01.
       for(int step=0;step<100;step++){xn=x+pi*dx;un=u+pi*vn;bool feasible=Enumerable.Range(0,n).All(j=>un[j]>Math.Abs(xn[j]));if(feasible){var er=A*xn-target;var nextBackup=er.DotProduct(er)+lam*un.Sum()-((un-xn).Map(Math.Log).Sum()+(un+xn).Map(Math.Log).Sum())/t;if(nextBackup<=backup+.01*pi*w.DotProduct(solution)){good=true;break;}}pi*=.5;}
       if(!good){status="line_search_failed";break;}x=xn;u=un;}
      else{var grad=2*A.TransposeThisAndMultiply(r)+V.Dense(n,j=>lam-1/(t*x[j]));var h=q+M.Diagonal(n,n,j=>1/(t*x[j]*x[j]));dx=h.Solve(-grad);double backup=obj-x.Map(Math.Log).Sum()/t;pi=1;Vector<double> xn=x;bool good=false;for(int step=0;step<100;step++){xn=x+pi*dx;if(xn.Minimum()>0){var er=A*xn-target;if(er.DotProduct(er)+lam*xn.Sum()-xn.Map(Math.Log).Sum()/t<=backup+.01*pi*grad.DotProduct(dx)){good=true;break;}}pi*=.5;}if(!good){status="line_search_failed";break;}x=xn;}}
     extra["dual_bound"]=dual;extra["primal_dual_gap"]=fBound;extra["barrier_parameter"]=t;extra["newton"]="dense exact linear solve; not upstream PCG";
    } else if(method=="flint_fista"){
     // Without a warm start, the iteration starts from all ones.
     if(init==null)x=V.Dense(n,1);
     // l = 2(σ_max² + lam) is the Lipschitz constant of the gradient of ‖Ax−b‖² + lam‖x‖², so 1/l
     // is a safe step.
     var gram=A.TransposeThisAndMultiply(A);var atb=A.TransposeThisAndMultiply(target);double l=2*(Math.Pow(A.Svd(false).S[0],2)+lam);var y=x.Clone();double tau=1;
     // l is zero only for an all-zero A with lam 0, where zero is optimal. mapnorm is the
     // projected gradient-mapping norm, a KKT residual, and the trace records iteration 1 and
     // every 25th iteration.
     if(l==0){x.Clear();status="converged";}else{for(it=1;it<=options.MaxIterations;it++){var xn=Pos(y-2*(gram*y-atb+lam*y)/l);double tn=(1+Math.Sqrt(1+4*tau*tau))/2;y=xn+(tau-1)/tn*(xn-x);x=xn;tau=tn;var grad=2*(gram*x-atb+lam*x);double mapnorm=l*(x-Pos(x-grad/l)).L2Norm();if(it==1||it%25==0)trace.Add(new{iteration=it,iMapNorm=mapnorm});if(mapnorm<=eps*Math.Max(1,(2*atb).L2Norm())){status="converged";break;}}}
     it=Math.Min(it,options.MaxIterations);extra["lipschitz"]=l;extra["engine"]="positive quadratic FISTA; exact spectral step and KKT stopping";
    } else if(method=="plss_r"){
     // The best iterate by residual norm is tracked, because the residual need not decrease
     // monotonically.
     var best=x.Clone();double best2=(A*x-target).L2Norm();Vector<double>? prev=null;
     // The direction is Aᵀ of the normalized residual, and the first step has length normr/den
     // along it. Later steps combine the previous step and the new direction; denom is the Gram
     // determinant prev2·den − prevDir², and it breaks down when that falls near roundoff.
     // 2.2250738585072014e-308 is the smallest normal double.
     for(it=0;it<=options.MaxIterations;it++){var r=A*x-target;double normr=r.L2Norm();trace.Add(new{iteration=it,residualNorm=normr});if(normr<best2){best=x.Clone();best2=normr;}if(normr<=eps){status="converged";break;}if(it==options.MaxIterations)break;var dir=A.TransposeThisAndMultiply(r/normr);double den=dir.DotProduct(dir);if(den<=2.2250738585072014e-308){status="breakdown_zero_projection";break;}Vector<double> delta;if(prev==null)delta=-normr/den*dir;else{var prev2=prev.DotProduct(prev);var prevDir=prev.DotProduct(dir);var scale=Math.Sqrt(prev2*den);var denom=(scale-prevDir)*(scale+prevDir);if(denom<=32*Eps*prev2*den){status="breakdown_dependent_directions";break;}delta=normr*prevDir/denom*prev-normr*prev2/denom*dir;}var xn=x+delta;if(xn.Enumerate().Any(v=>!double.IsFinite(v))){status="breakdown_nonfinite";break;}prev=delta;x=xn;}
     // The returned coefficients are the best iterate, not the last one.
     x=best;extra["best_residual_norm"]=best2;extra["warning"]="consistent linear systems; signed; no regularization or positivity";
    } else if(method=="omp"){
     // Greedy selection by correlation, which is absolute unless Positive is set. Atoms already
     // chosen are masked with −∞, and each step refits on the support by NNLS or an SVD
     // least-squares solve. The loop stops at the noise radius, at s atoms, or when no atom has
     // positive correlation.
     var support=new List<int>();for(it=0;it<=options.MaxIterations;it++){var remainder=target-A*x;double norm=remainder.L2Norm();if(norm<=options.NoiseRadius){status="discrepancy_reached";break;}if(it==options.MaxIterations||support.Count==s){status="support_or_iteration_limit";break;}var c=A.TransposeThisAndMultiply(remainder);if(!options.Positive)c=c.Map(Math.Abs);foreach(int j in support)c[j]=double.NegativeInfinity;int best=c.MaximumIndex();if(c[best]<=0){status="no_improving_atom";break;}support.Add(best);var sub=M.Dense(p,support.Count,(i,j)=>A[i,support[j]]);var coeffs=options.Positive?DiffusionInversion.Solvers.Nnls(sub,target.ToColumnMatrix()).Column(0):sub.Svd(true).Solve(target);x.Clear();for(int j=0;j<support.Count;j++)x[support[j]]=coeffs[j];trace.Add(new{iteration=it+1,atom=best,residualNorm=(A*x-target).L2Norm()});}
     extra["support"]=support;extra["positive"]=options.Positive;extra["column_normalization"]="none; dictionary scaling affects selection";
    } else { // IRLS
     // Starts from Aᵀb.
     x=A.TransposeThisAndMultiply(target);
     // The weights are |x_j|^(2−P) + Epsilon^(2−P); with P=1 and Epsilon=0.1, a zero coefficient
     // still gets weight 0.1. Each update solves the p×p system (AWAᵀ + lam·I)y = b and sets x =
     // WAᵀy.
     for(it=1;it<=options.MaxIterations;it++){var weights=x.Map(v=>Math.Pow(Math.Abs(v),2-options.P)+Math.Pow(options.Epsilon,2-options.P));var weighted=M.Dense(p,n,(i,j)=>A[i,j]*weights[j]);var xn=weighted.TransposeThisAndMultiply((weighted*A.Transpose()+lam*M.DenseIdentity(p)).Solve(target));double rel=(xn-x).L2Norm()/Math.Max(1,x.L2Norm());x=xn;trace.Add(new{iteration=it,relativeStepNorm=rel});if(rel<=eps){status="iterate_stable";break;}}
     it=Math.Min(it,options.MaxIterations);extra["p"]=options.P;extra["epsilon"]=options.Epsilon;extra["warning"]="signed dictionary IRLS; stability is not global optimality; no automatic epsilon heuristic";
    }
    // The reported objective keeps each engine's own scaling, so totals are comparable only within
    // one method.
    var fit=A*x-target;double residual=fit.DotProduct(fit);obj=method=="kaczmarz"?.5*residual+.5*lam*x.DotProduct(x):method=="flint_fista"?residual+lam*x.DotProduct(x):method.StartsWith("l1_ls")?residual+lam*x.L1Norm():.5*residual;
    // A nonfinite result throws instead of being replaced.
    if(x.Enumerate().Any(v=>!double.IsFinite(v))||!double.IsFinite(obj))throw new ArithmeticException("Nonfinite engine output not replaced with zero");
    // ok stays true only if every column ends as "converged" or "discrepancy_reached"; any other
    // status makes it false.
    xs.SetColumn(k,x);extra["status"]=status;extra["iterations"]=it;extra["objective"]=obj;extra["residual_norm"]=fit.L2Norm();extra["trace"]=trace;traces.Add(extra);total+=obj;iter+=it;ok&=(status=="converged"||status=="discrepancy_reached");}
   // Fitted values are A·xs and residuals are A·xs − Y, both computed over all columns at once.
   return new LinearResult(method,xs.ToArray(),(A*xs).ToArray(),(A*xs-Y).ToArray(),total,ok,iter,traces.ToArray(),watch.Elapsed.TotalSeconds,false);
  }
 }
}
