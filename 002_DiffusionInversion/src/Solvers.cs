/*
 * Builds exponential decay kernels exp(-b·D), either at D points or averaged over cells that are
 * uniform in ln D, and fits nonnegative coefficient matrices to observed curves with a solver
 * chosen by a method string. FitGrid and FitOperator validate their inputs and pick the forward
 * matrix, then both hand off to FitGridCore. FitGridCore gets the working matrix and data from
 * p.Whiten, dispatches on cfg.Method and packs most outcomes through Result. Several branches
 * reuse the active-set Nnls on stacked penalty systems, the trust-region branch calls Steihaug,
 * and the PALMA branch calls EntropyProx.
 */
namespace DiffusionInversion;
using MathNet.Numerics.LinearAlgebra;
public static class Solvers
{
    /// <summary>
    /// Row i belongs to b[i] and column j to d[j], with entry exp(-b[i]*d[j]), so a b of 0 gives a
    /// row of ones. Negative or nonfinite b, and nonpositive or nonfinite D, are rejected before
    /// any matrix is built.
    /// </summary>
    public static Matrix<double> Kernel(double[] b,double[] d){ if(b.Any(x=>!double.IsFinite(x)||x<0)||d.Any(x=>!double.IsFinite(x)||x<=0))throw new ArgumentException("Nonnegative b and positive D, finite SI vectors required"); return M.Dense(b.Length,d.Length,(i,j)=>Math.Exp(-b[i]*d[j])); }
    /// <summary>
    /// Static initialization finishes before any member first reads these builders, so Kernel above
    /// may use M although M is declared after it.
    /// </summary>
    internal static readonly MatrixBuilder<double> M=Matrix<double>.Build; internal static readonly VectorBuilder<double> V=Vector<double>.Build;
    /// <summary>
    /// Squared Frobenius norm, used for the misfit and penalty terms in the reported costs.
    /// </summary>
    internal static double SumSquares(Matrix<double> a)=>a.Enumerate().Sum(x=>x*x);
    /// <summary>
    /// Elementwise projection onto the nonnegative orthant, used by the KKT check and the FISTA
    /// prox.
    /// </summary>
    internal static Matrix<double> Positive(Matrix<double> a)=>a.Map(x=>Math.Max(0,x));
    /// <summary>
    /// Rows of a followed by rows of b, with the width taken from a; this appends penalty rows
    /// beneath a data system.
    /// </summary>
    internal static Matrix<double> Stack(Matrix<double> a,Matrix<double> b)=>M.Dense(a.RowCount+b.RowCount,a.ColumnCount,(i,j)=>i<a.RowCount?a[i,j]:b[i-a.RowCount,j]);
    /// <summary>
    /// Applies the forward difference order times to the identity: 0 keeps the n×n identity, 1
    /// gives (n-1)×n rows [-1,1], 2 gives (n-2)×n rows [1,-2,1]. Dense fills eagerly, so the lambda
    /// reads the previous m before it is replaced.
    /// </summary>
    internal static Matrix<double> Difference(int n,int order){var m=M.DenseIdentity(n);for(int k=0;k<order;k++)m=M.Dense(m.RowCount-1,n,(i,j)=>m[i+1,j]-m[i,j]);return m;}
    public static Matrix<double> Nnls(Matrix<double> a,Matrix<double> y)
    {
        // Column-wise exact active-set NNLS for the explicit linear model. Each
        // subproblem is a rank-aware least-squares fit on the passive columns;
        // no preconditioner or regularizer alters the returned coefficients.
        var result=M.Dense(a.ColumnCount,y.ColumnCount); int n=a.ColumnCount;
        // Each column of y is solved on its own and written into the matching column of result.
        for(int col=0;col<y.ColumnCount;col++) {
            // x starts at zero with no column passive, and passive marks the coefficients that may
            // be positive.
            var b=y.Column(col); var x=V.Dense(n); var passive=new bool[n];
            // The inner-step budget is at least 1000, for example 1200 for 40 columns. The
            // tolerance scales with the matrix 1-norm times ‖b‖, so a zero b leaves the floor at
            // 1e-12, no column enters and x stays zero.
            int budget=Math.Max(1000,30*n),iterations=0; double tolerance=1e-12*Math.Max(1,a.L1Norm()*b.L2Norm());
            // g = Aᵀ(b − Ax) is the negative gradient of half the squared residual, so a positive
            // entry marks a column whose growth lowers the residual.
            var g=a.TransposeThisAndMultiply(b-a*x);
            while(true){int add=-1;double best=tolerance;for(int i=0;i<n;i++)if(!passive[i]&&g[i]>best){best=g[i];add=i;}if(add<0)break;passive[add]=true;
                // The outer loop has just admitted the column with the largest gradient above
                // tolerance, and this loop re-solves until every passive coefficient is strictly
                // positive.
                while(true) {
                    // The budget counts inner solves across all outer steps of this column.
                    // Exceeding it throws rather than returning a partial x.
                    if(++iterations>budget) throw new InvalidOperationException("NNLS active-set budget exhausted; no silent fallback");
                    // The passive columns are gathered in index order, so z[j] maps back to
                    // coefficient ids[j].
                    var ids=Enumerable.Range(0,n).Where(i=>passive[i]).ToArray(); var sub=M.Dense(a.RowCount,ids.Length,(i,j)=>a[i,ids[j]]);
                    // The SVD solve returns a least-squares answer even when the passive columns
                    // are rank deficient.
                    var z=sub.Svd(true).Solve(b); var full=V.Dense(n); for(int j=0;j<ids.Length;j++)full[ids[j]]=z[j];
                    if(ids.All(j=>full[j]>0)){x=full;break;}
                    // theta is the smallest x_j/(x_j − full_j) over nonpositive entries: x_j=0.2
                    // and full_j=-0.3 give 0.4. The 1e-300 keeps the denominator nonzero when both
                    // are zero, which gives theta 0.
                    double theta=double.PositiveInfinity; int block=-1; foreach(int j in ids) if(full[j]<=0){double t=x[j]/(x[j]-full[j]+1e-300); if(t<theta){theta=t;block=j;}}
                    // Moving by theta keeps x feasible. The blocking coefficient lands on zero and
                    // leaves the passive set with any other that is no longer positive, so the inner
                    // loop shrinks the passive set until the unconstrained solve is strictly positive.
                    // Small positive coefficients stay: the tolerance is a gradient scale, and zeroing
                    // coefficients under it made the entering column cycle in and out forever.
                    x+=theta*(full-x); x[block]=0; foreach(int j in ids) if(x[j]<=0){x[j]=0;passive[j]=false;}
                }
                // The gradient is refreshed only after the inner loop settles, and it drives the
                // next admission test.
                g=a.TransposeThisAndMultiply(b-a*x);
            }
            // Each solved column is stored in result as it completes.
            result.SetColumn(col,x);
        }
        return result;
    }
    /// <summary>
    /// The prediction k*c uses the unwhitened k, so the fitted values and residuals (f − p.Y) are
    /// in the original data space. The caller's details dictionary is mutated, and keys with these
    /// names are overwritten.
    /// </summary>
    internal static FitResult Result(DiffusionProblem p,string method,double[] d,Matrix<double> c,Matrix<double> k,double cost,bool ok,int iterations,System.Diagnostics.Stopwatch watch,Dictionary<string,object>? details=null)
    { var f=k*c; details??=new(); details["seconds"]=watch.Elapsed.TotalSeconds;details["truth_used"]=false;details["b_unit"]="s/m2";details["diffusion_unit"]="m2/s"; return new(method,d,c.ToArray(),f.ToArray(),(f-p.Y).ToArray(),cost,ok,iterations,details,"atoms"); }

    /// <summary>Positive cell-average kernel for a uniform bin in log-D space.</summary>
    public static Matrix<double> LogCellKernel(double[] b,double[] edges,int order=24)
    {
        // At least three edges are needed, so there are at least two cells, and the edges must be
        // positive and strictly increasing.
        if(edges.Length<3 || edges.Any(x=>!double.IsFinite(x)||x<=0) || edges.Zip(edges.Skip(1)).Any(x=>x.Second<=x.First) || order<2)throw new ArgumentException("Increasing positive edges and quadrature order >=2 required");
        var nodes=new double[order]; var weights=new double[order];
        // Gauss–Legendre nodes come from Newton's method on P_order, started from the
        // approximation cos(π(i+0.75)/(order+0.5)).
        for(int i=0;i<order;i++)
        { double x=Math.Cos(Math.PI*(i+.75)/(order+.5)), pp=0;
          for(int it=0;it<30;it++)
          { double p0=1,p1=x;
            // Three-term recurrence n·P_n = (2n−1)x·P_{n−1} − (n−1)P_{n−2}; at the end p1 is
            // P_order and p0 is P_{order−1}.
            for(int n=2;n<=order;n++){double p2=((2*n-1)*x*p1-(n-1)*p0)/n;p0=p1;p1=p2;}
            // The derivative identity P' = order(xP_order − P_{order−1})/(x²−1) gives the Newton
            // step, which stops once it falls below 2e-16 or after 30 steps.
            pp=order*(x*p1-p0)/(x*x-1); double delta=p1/pp; x-=delta; if(Math.Abs(delta)<2e-16)break;
          }
          // The Legendre weights 2/((1−x²)P'²) sum to 2 over [−1,1].
          nodes[i]=x; weights[i]=2/((1-x*x)*pp*pp);
        }
        // Column j is the cell [ln edges[j], ln edges[j+1]], and the entry is the mean of
        // exp(−b·e^λ) over that cell.
        return M.Dense(b.Length,edges.Length-1,(i,j)=>{double lo=Math.Log(edges[j]),hi=Math.Log(edges[j+1]),s=0;
            // Each node is mapped to λ = midpoint + node·halfwidth. Halving the weights turns the
            // integral into an average, so b=0 gives exactly 1.
            for(int q=0;q<order;q++){double lam=(lo+hi)/2+nodes[q]*(hi-lo)/2; s+=weights[q]/2*Math.Exp(-b[i]*Math.Exp(lam));} return s;});
    }

    /// <summary>Native fixed-grid methods.</summary>
    public static FitResult FitGrid(DiffusionProblem p,double[] d,GridOptions? config=null,double[]? cellEdges=null)
    {
        // A flag set on the problem blocks the kernel build, and the message points callers to
        // FitOperator.
        if(p.BDisplayOnly) throw new ArgumentException("Display-only b labels cannot construct a grid kernel. Supply the measured operator to FitOperator.");
        var exactK=cellEdges==null?Kernel(p.B,d):LogCellKernel(p.B,cellEdges);
        // Cell kernels have one column per cell, so 31 edges are needed for a 30-point D grid.
        if(exactK.ColumnCount!=d.Length)throw new ArgumentException("Need edges count = grid count+1");
        var result=FitGridCore(p,d,config,exactK);
        if(cellEdges!=null)
        {
            result.Diagnostics["cell_edges_m2_s"]=cellEdges;
            // Records the largest absolute change in predicted signal when the returned masses are
            // pushed through a 48-node kernel instead of the default 24-node one.
            result.Diagnostics["quadrature_change_prediction_max"]=((LogCellKernel(p.B,cellEdges,48)-exactK)*M.DenseOfArray(result.Masses)).Enumerate().Select(Math.Abs).Max();
            // The comparison is only recorded, and this flag is set false whatever its size.
            result.Diagnostics["quadrature_certified"]=false;
            result=result with{Representation="uniform_log_cells"};
        }
        return result;
    }

    /// <summary>
    /// Fits against a caller-supplied forward matrix in place of a kernel built from b, so p.B
    /// plays no part in the model.
    /// </summary>
    public static FitResult FitOperator(DiffusionProblem p,double[] d,double[,] measuredOperator,GridOptions? config=null)
    {
        var operatorMatrix=M.DenseOfArray(measuredOperator);
        // Rows must match the observation rows of p.Y and columns must match the grid. The grid
        // needs at least two positive finite values and the matrix must be finite.
        if(operatorMatrix.RowCount!=p.Y.RowCount || operatorMatrix.ColumnCount!=d.Length || d.Length<2 || d.Any(v=>!double.IsFinite(v)||v<=0) || operatorMatrix.Enumerate().Any(v=>!double.IsFinite(v)))
            throw new ArgumentException("Explicit operator must match observations and the measured SI D grid.");
        var result=FitGridCore(p,d,config,operatorMatrix);
        result.Diagnostics["local_forward_operator_extension"]="pelbetor-exact-observation-operator-v1";
        result.Diagnostics["b_display_only_for_explicit_operator"]=true;
        return result;
    }

    /// <summary>
    /// Validates the configuration, then runs exactly one solver branch chosen by cfg.Method on the
    /// whitened system.
    /// </summary>
    static FitResult FitGridCore(DiffusionProblem p,double[] d,GridOptions? config,Matrix<double> k)
    {
        var cfg=config??new GridOptions(); var watch=System.Diagnostics.Stopwatch.StartNew(); int n=d.Length;
        // Order must be 0 to 2, the range Difference is used with here, and d must be strictly
        // increasing.
        if(n<2||d.Zip(d.Skip(1)).Any(t=>t.Second<=t.First)||cfg.Order<0||cfg.Order>2||cfg.Regularization<0||cfg.L1<0||cfg.MaxIterations<1||cfg.Tolerance<=0)throw new ArgumentException("Invalid grid/configuration");
        (var a,var y)=p.Whiten(k); var q=Difference(n,cfg.Order); var c=M.Dense(n,y.ColumnCount);
        // regularization is a local copy, so the branch-specific changes below leave cfg
        // untouched.
        var regularization=cfg.Regularization; bool converged=false;int iterations=0;
        // These four methods go to LinearEngines.Fit on plain arrays of the whitened system, and
        // its outcome is repackaged through Result.
        if(new[]{"kaczmarz","l1_ls_nonnegative","flint_fista","omp"}.Contains(cfg.Method)){
            var engine=LinearEngines.Fit(a.ToArray(),y.ToArray(),new(cfg.Method,regularization,cfg.MaxIterations,cfg.Tolerance,1,8,15,cfg.NoiseRadius.GetValueOrDefault()));
            return Result(p,cfg.Method,d,M.DenseOfArray(engine.Coefficients),k,engine.Objective,engine.Converged,engine.Iterations,watch,new(){["columns"]=engine.Columns,["engine_seconds"]=engine.Seconds});
        }
        // The dual methods build and return their own result without passing through Result here.
        if(cfg.Method is "brd" or "pdhg_l1") return DualGrid.Fit(p,d,k,a,y,cfg,watch);
        if(new[]{"nnls","tikhonov","flint","gnat_ilt_nnls"}.Contains(cfg.Method))
        {
            // Nonnegative least squares is evaluated by exact active-set
            // enumeration (Lawson-Hanson). The regularized methods use a small
            // stacked nonnegative system; the reported residual is evaluated in
            // the original data space rather than in an augmented nuisance row.
            if(cfg.Method=="nnls") regularization=0;
            // flint swaps the difference operator for the identity, which makes the penalty a
            // plain ridge on the coefficients.
            if(cfg.Method=="flint") q=M.DenseIdentity(n);
            // gnat_ilt_nnls squares the given value, so 0.1 becomes 0.01.
            if(cfg.Method=="gnat_ilt_nnls") regularization*=regularization;
            // Minimizing ‖ac−y‖² + λ‖qc‖² equals least squares on [a; √λ·q] against [y; 0]. For
            // nnls λ is 0, so the appended rows are zero and leave the fit unchanged.
            c=Nnls(Stack(a,Math.Sqrt(regularization)*q),Stack(y,M.Dense(q.RowCount,y.ColumnCount)));
            // Gradient of half the penalized objective at the returned c.
            var zeroGradient=a.TransposeThisAndMultiply(a*c-y)+regularization*q.TransposeThisAndMultiply(q*c);
            // c − max(0, c − grad) vanishes only at a nonnegative stationary point. With c=0,
            // grad=0.3 gives 0, while grad=−0.2 gives 0.2.
            double kkt=(c-Positive(c-zeroGradient)).Enumerate().Select(Math.Abs).Max();
            // The fit counts as converged when the KKT residual is at most max(tol, 1e-6)·max(1,
            // ‖aᵀy‖); the iteration count is reported as 1.
            return Result(p,cfg.Method,d,c,k,.5*SumSquares(a*c-y)+.5*regularization*SumSquares(q*c),kkt<=Math.Max(cfg.Tolerance,1e-6)*Math.Max(1,a.TransposeThisAndMultiply(y).FrobeniusNorm()),1,watch,new(){["kkt_inf"]=kkt});
        }
        if(new[]{"itamed","elastic_net","group_sparse"}.Contains(cfg.Method))
        {
            // FISTA with step 1/L, L the largest eigenvalue of the scaled
            // normal matrix; every penalty is expressed in the same scaled
            // units used to compute its gradient.
            double scale=cfg.Method=="itamed"?2:1,penalty=(cfg.Method=="itamed"||cfg.Method=="group_sparse")?regularization:cfg.L1,ridge=(cfg.Method=="itamed"||cfg.Method=="group_sparse")?0:regularization;
            // itamed doubles the data term, and itamed and group_sparse use regularization as the
            // sparsity weight with no ridge. elastic_net uses cfg.L1 for sparsity and
            // regularization as the ridge on q.
            var ata=scale*a.TransposeThisAndMultiply(a)+ridge*q.TransposeThisAndMultiply(q); var aty=scale*a.TransposeThisAndMultiply(y);
            // lip is the largest eigenvalue of the symmetric normal matrix, so each gradient step
            // has length 1/lip.
            double lip=ata.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric).EigenValues.Max(v=>v.Real); double t=1,residual=double.PositiveInfinity;var z=c.Clone();
            // After the nonnegative projection, group_sparse scales each row by max(0, 1 −
            // τ/‖row‖), and the other methods soft-threshold each entry. With τ = penalty/lip =
            // 0.2, an entry of 0.5 becomes 0.3.
            var prox=(Matrix<double> v)=>{var x=Positive(v);if(cfg.Method=="group_sparse")for(int i=0;i<n;i++){var row=x.Row(i);double s=Math.Max(0,1-penalty/lip/Math.Max(row.L2Norm(),1e-300));x.SetRow(i,row*s);}else x=x.Map(e=>Math.Max(0,e-penalty/lip));return x;};
            // The momentum update t' = (1+√(1+4t²))/2 takes t=1 to about 1.618, and z extrapolates
            // from the new iterate along its change.
            for(iterations=1;iterations<=cfg.MaxIterations;iterations++){var next=prox(z-(ata*z-aty)/lip);double tn=(1+Math.Sqrt(1+4*t*t))/2;z=next+((t-1)/tn)*(next-c);c=next;t=tn;
                // The stopping residual is lip times the size of one prox-gradient move from c,
                // which is zero at a fixed point.
                residual=lip*(prox(c-(ata*c-aty)/lip)-c).FrobeniusNorm();if(residual<=cfg.Tolerance*Math.Max(1,aty.FrobeniusNorm())){converged=true;break;}}
            // Since c is nonnegative, the sum of its entries equals its L1 norm, and group_sparse
            // uses the sum of row norms instead.
            double reported=cfg.Method=="group_sparse"?Enumerable.Range(0,n).Sum(i=>c.Row(i).L2Norm()):c.Enumerate().Sum();
            // If the loop runs out, iterations ends at MaxIterations+1, so it is clamped for
            // reporting.
            return Result(p,cfg.Method,d,c,k,scale*.5*SumSquares(a*c-y)+ridge*.5*SumSquares(q*c)+penalty*reported,converged,Math.Min(iterations,cfg.MaxIterations),watch,new(){["proximal_gradient_norm"]=residual});
        }
        if(cfg.Method=="train")
        {
            // The pattern test also fails when NoiseRadius is null.
            if(!(cfg.NoiseRadius is>0))throw new ArgumentException("Explicit per-curve noise radius required");
            converged=true; int train=0;
            for(int col=0;col<y.ColumnCount;col++)
            {
                // Every eta² starts at max(column maximum of p.Y, 1e-12)/n, so the starting masses
                // sum to that maximum. The trust radius starts at a tenth of ‖eta‖ and is at least
                // 1e-8.
                var eta=V.Dense(n,Math.Sqrt(Math.Max(1e-12,p.Y.Column(col).Maximum())/n)); double radius=Math.Max(.1*eta.L2Norm(),1e-8); bool curveConverged=false;
                // With c = eta², the Jacobian is 2a·diag(eta), so the Gauss–Newton Hessian of the
                // squared loss is 8·diag(eta)aᵀa·diag(eta).
                Vector<double> AEta(Vector<double> v)=>8*eta.PointwiseMultiply(a.TransposeThisAndMultiply(a*eta.PointwiseMultiply(v)));
                int it=0;
                // The loop runs to MaxIterations inclusive, so the last iterate's loss is still
                // tested before it exits.
                for(;it<=cfg.MaxIterations;it++)
                {
                    var residual=a*eta.PointwiseMultiply(eta)-y.Column(col); double loss=residual.DotProduct(residual);
                    // A curve stops once its residual norm is within the noise radius.
                    if(Math.Sqrt(loss)<=cfg.NoiseRadius!.Value){curveConverged=true;break;}
                    if(it==cfg.MaxIterations)break;
                    // The gradient of the squared loss with respect to eta is 2Jᵀr = 4·eta∘aᵀr.
                    var g=4*eta.PointwiseMultiply(a.TransposeThisAndMultiply(residual));
                    // Steihaug CG on the Gauss-Newton model of the curve objective.
                    var step=Steihaug(g,AEta,radius,Math.Min(100,n));
                    // pred is the decrease the quadratic model predicts, and a nonpositive value
                    // ends this curve.
                    double pred=-g.DotProduct(step)-.5*step.DotProduct(AEta(step));if(pred<=1e-30)break;
                    // Taking absolute values leaves eta² unchanged, and rho compares the actual
                    // decrease with the predicted one.
                    var candidate=(eta+step).Map(Math.Abs);var candResidual=a*candidate.PointwiseMultiply(candidate)-y.Column(col);double candLoss=candResidual.DotProduct(candResidual);double rho=(loss-candLoss)/pred;
                    // A step is accepted only when rho exceeds 0.01 and the loss falls. The radius
                    // halves when rho < 0.25 and doubles when rho > 0.75 on a step near the
                    // boundary.
                    if(rho>.01&&candLoss<loss)eta=candidate; if(rho<.25)radius*=.5; else if(rho>.75&&step.L2Norm()>=.9*radius)radius*=2;
                }
                // The counts add up over curves, and the method converges only if every curve
                // does.
                train+=it; converged&=curveConverged; c.SetColumn(col,eta.PointwiseMultiply(eta));
            }
            // The cost reported here is the unhalved squared misfit.
            return Result(p,"train",d,c,k,SumSquares(a*c-y),converged,train,watch,new(){["noise_radius_per_curve"]=cfg.NoiseRadius});
        }
        if(cfg.Method=="curvature_reweighted")
        {
            // The fit starts from plain NNLS, and w holds one weight per penalty row and column,
            // all starting at regularization.
            c=Nnls(a,y); var w=M.Dense(q.RowCount,y.ColumnCount,regularization);
            for(iterations=1;iterations<=cfg.OuterIterations;iterations++)
            { var old=c.Clone();
              for(int col=0;col<y.ColumnCount;col++)
              { var lq=q*c.Column(col); var residual=a*c.Column(col)-y.Column(col); double noiseScale=Math.Max(residual.DotProduct(residual)/a.RowCount,1e-16);
                // Each weight is λσ²/(1e-8 + (qc)_i²), so flat regions get heavy weights and sharp
                // features light ones. λ=1, σ²=0.01 and (qc)=0.1 give about 1.
                var weighted=q.Clone(); for(int i=0;i<q.RowCount;i++){w[i,col]=regularization*noiseScale/(1e-8+lq[i]*lq[i]);weighted.SetRow(i,q.Row(i)*Math.Sqrt(w[i,col]));}
                // Square-root weights are used, so the stacked NNLS minimizes ‖ac−y‖² + Σ
                // w_i(qc)_i².
                c.SetColumn(col,Nnls(Stack(a,weighted),Stack(y.Column(col).ToColumnMatrix(),M.Dense(q.RowCount,1))).Column(0));
              }
              // The loop stops when the relative change of c over a full pass drops below
              // tolerance.
              if((c-old).FrobeniusNorm()<cfg.Tolerance*Math.Max(1,old.FrobeniusNorm())){converged=true;break;}
            }
            // The cost uses the weights from the last pass.
            return Result(p,"curvature_reweighted",d,c,k,.5*SumSquares(a*c-y)+.5*w.PointwiseMultiply((q*c).PointwisePower(2)).Enumerate().Sum(),converged,Math.Min(iterations,cfg.OuterIterations),watch,new(){["implementation"]="local-curvature reweighted positive Tikhonov"});
        }
        if(cfg.Method=="palma") return Palma(p,d,a,y,k,cfg,watch);
        if(cfg.Method=="maxent")
        {
            // Discretized maximum-entropy fit against a flat reference mass per bin.
            double reference=Math.Max(p.Y.Enumerate().Select(Math.Abs).Max(),1e-12)/n; c=M.Dense(n,y.ColumnCount,reference);
            // The derivative of v·ln(v/reference) − v is ln(v/reference), so without data the
            // minimizer is the flat reference.
            double F(Matrix<double> x)=>.5*SumSquares(a*x-y)+regularization*x.Enumerate().Sum(v=>v*Math.Log(v/reference)-v);
            for(iterations=1;iterations<=cfg.MaxIterations;iterations++){
                // Projected gradient step with Armijo backtracking; entries are
                // kept strictly positive so the entropy term stays defined.
                double current=F(c); var grad=a.TransposeThisAndMultiply(a*c-y)+regularization*c.Map(v=>Math.Log(v/reference));
                // Backtracking restarts from step 1 on every outer iteration.
                double step=1;Matrix<double> next=c;
                // Each failed Armijo test halves the step, up to 60 times, and the last trial is
                // kept even if none passes. The 1e-30 floor keeps the logarithm defined.
                for(int ls=0;ls<60;ls++){next=(c-step*grad).Map(v=>Math.Max(1e-30,v));if(F(next)<=current+1e-4*grad.PointwiseMultiply(next-c).Enumerate().Sum())break;step*=.5;}
                c=next;var gradNext=a.TransposeThisAndMultiply(a*c-y)+regularization*c.Map(v=>Math.Log(v/reference));
                // This projected-gradient test is scaled by max(1, ‖aᵀy‖).
                if((c-(c-gradNext).Map(v=>Math.Max(1e-30,v))).FrobeniusNorm()<cfg.Tolerance*Math.Max(1,a.TransposeThisAndMultiply(y).FrobeniusNorm())){converged=true;break;}
            }
            // The projected gradient is recomputed so it can be reported even when the loop ran
            // out.
            var joint=a.TransposeThisAndMultiply(a*c-y)+regularization*c.Map(v=>Math.Log(v/reference));var projected=c-(c-joint).Map(v=>Math.Max(1e-30,v));
            return Result(p,"maxent",d,c,k,F(c),converged,Math.Min(iterations,cfg.MaxIterations),watch,new(){["reference_mass_per_bin"]=reference,["projected_gradient_norm"]=projected.FrobeniusNorm()});
        }
        if(cfg.Method is "lowrank_sparse" or "reweighted_lowrank_sparse")
        {
            // ADMM splitting for nonnegative least squares with L1 and
            // nuclear-norm penalties.
            double rho=1;double Prox(double t)=>Math.Max(0,t-cfg.L1/rho);var l=c.Clone();var s=c.Clone();var z=c.Clone();var u=c.Clone();var w=c.Clone();
            // The l-update solves (aᵀa + 2ρI)l = aᵀy + ρ(s−u+z−w), since l is tied to the two
            // copies s and z. ρ is fixed, so one LU factorization serves every iteration.
            var lu=(a.TransposeThisAndMultiply(a)+2*rho*M.DenseIdentity(n)).LU();var atb=a.TransposeThisAndMultiply(y);double primalResidual=0,dualResidual=0;
            // s is the nonnegative soft-threshold of l+u, and z thresholds the singular values of
            // l+w. With ρ=1, LowRank=0.5 and σ=2, the fixed variant gives 1.5, while the
            // reweighted one divides τ by σ and gives 1.75.
            for(iterations=1;iterations<=cfg.MaxIterations;iterations++){l=lu.Solve(atb+rho*(s-u+z-w));var ps=s.Clone();var pz=z.Clone();s=(l+u).Map(Prox);var sv=(l+w).Svd(true);int r=sv.S.Count;z=M.Dense(n,y.ColumnCount);for(int i=0;i<r;i++){double tau=cfg.LowRank/rho/(cfg.Method.StartsWith("reweighted")?sv.S[i]+1e-12:1);double value=Math.Max(0,sv.S[i]-tau);z+=value*sv.U.Column(i).OuterProduct(sv.VT.Row(i));}
                // u and w accumulate the scaled consensus gaps. The primal residual measures l−s
                // and l−z, and the dual residual measures how much s and z moved.
                u+=l-s;w+=l-z;primalResidual=Math.Sqrt(SumSquares(l-s)+SumSquares(l-z));dualResidual=rho*Math.Sqrt(SumSquares(s-ps)+SumSquares(z-pz));if(Math.Max(primalResidual,dualResidual)<cfg.Tolerance*Math.Max(1,l.FrobeniusNorm())){converged=true;break;}}
            // The nonnegative sparse copy s is returned, and its singular-value sum is the
            // nuclear-norm term.
            c=s;double objective=.5*SumSquares(a*c-y)+cfg.L1*c.Enumerate().Sum()+cfg.LowRank*c.Svd(false).S.Sum();
            return Result(p,cfg.Method,d,c,k,objective,converged,Math.Min(iterations,cfg.MaxIterations),watch,new(){["primal_residual"]=primalResidual,["dual_residual"]=dualResidual,["objective_is_fixed"]=cfg.Method=="lowrank_sparse"});
        }
        // Any method string not matched above reaches this throw.
        throw new ArgumentException("Unknown native grid method "+cfg.Method);
    }

    /// <summary>
    /// Truncated conjugate gradient for minimizing g·s + ½sᵀHs inside ‖s‖ ≤ radius, where H is
    /// applied only through hv.
    /// </summary>
    static Vector<double> Steihaug(Vector<double> g,Func<Vector<double>,Vector<double>> hv,double radius,int limit)
    {
        // Returns the positive root τ of ‖x+τv‖ = radius, with the discriminant clipped at 0. For
        // x=0, a unit v and radius 2, τ is 2.
        double Boundary(Vector<double>x,Vector<double>v){
            double va=v.DotProduct(v),vb=2*x.DotProduct(v),vc=x.DotProduct(x)-radius*radius;
            return (-vb+Math.Sqrt(Math.Max(0,vb*vb-4*va*vc)))/(2*va);
        }
        // The search starts at a zero step with residual g and first direction −g.
        var step=V.Dense(g.Count); var r=g.Clone(); var dir=-r;
        for(int iteration=0;iteration<limit;iteration++)
        {
            var hp=hv(dir); double curvature=dir.DotProduct(hp);
            // At nonpositive curvature the model is unbounded along dir, so the step runs out to
            // the boundary.
            if(curvature<=0)return step+Boundary(step,dir)*dir;
            double rr=r.DotProduct(r); if(rr<1e-30)return step;
            // A full CG step that would leave the region is cut back to the boundary.
            double alpha=rr/curvature; var trial=step+alpha*dir; if(trial.L2Norm()>=radius)return step+Boundary(step,dir)*dir;
            // Stops once the model residual is at most a tenth of ‖g‖.
            step=trial; var next=r+alpha*hp; if(next.L2Norm()<=.1*g.L2Norm())return step;
            // Fletcher–Reeves update with β = ‖r_new‖²/‖r‖².
            dir=-next+next.DotProduct(next)/rr*dir; r=next;
        }
        // When the limit is reached, the last interior step is returned.
        return step;
    }
    /// <summary>
    /// Proximal point of (1−w)x + w·x·ln x: setting x = w·e^z reduces the optimality condition to
    /// e^z + z = (v−1)/w − ln w, which is rhs here.
    /// </summary>
    internal static double EntropyProx(double v,double weight)
    {
        // The starting guess is ln(rhs) when rhs > 1, where e^z dominates, and rhs itself
        // otherwise.
        double rhs=(v-(1-weight))/weight-1-Math.Log(weight),z=rhs>1?Math.Log(rhs):rhs;
        // Newton's method on e^z + z − rhs, with the exponent capped at 700 to avoid overflow.
        for(int it=0;it<30;it++){double e=Math.Exp(Math.Min(z,700));double dz=(e+z-rhs)/(e+1);z-=dz;if(Math.Abs(dz)<1e-13)break;}
        return weight*Math.Exp(z);
    }

    static FitResult Palma(DiffusionProblem p,double[] d,Matrix<double> a,Matrix<double> y,Matrix<double> k,GridOptions cfg,System.Diagnostics.Stopwatch clock)
    {
        // Each curve is scaled by its first observation, which must be
        // positive, and fitted under its own discrepancy radius.
        if(cfg.NoiseRadius is not >0||!(cfg.EntropyWeight>0)||cfg.EntropyWeight>1)throw new ArgumentException("PALMA requires noise radius and 0<entropy weight<=1");
        int n=d.Length;var c=M.Dense(n,y.ColumnCount);
        // Solving (I + aᵀa)x = t + aᵀd projects the pair (t, d) onto the graph {(x, ax)}. One
        // factorization serves all columns.
        var lu=(M.DenseIdentity(n)+a.TransposeThisAndMultiply(a)).LU();bool converged=true;int iterations=0;double objective=0;var columns=new List<object>();
        for(int col=0;col<y.ColumnCount;col++)
        {
            // The scale is the first whitened observation of this column.
            double scale=y[0,col];if(!(scale>0))throw new ArgumentException("PALMA requires positive first observation for its scaling");
            // Data and radius share the divisor, so a first value of 4 turns a radius of 0.2 into
            // 0.05.
            var obs=y.Column(col)/scale;double radius=cfg.NoiseRadius.Value/scale;
            // Prime the discrepancy split. Starting both PPXA duals at exact
            // zero makes the simplex prox collapse every coefficient to zero on
            // realistic unevenly sampled floating-point data.
            var t=V.Dense(n,obs.Sum()/obs.Count/n);
            // The dual starts at a·t, consistent with t, and b is its projection onto the graph.
            var dual=a*t;
            var b=lu.Solve(t+a.TransposeThisAndMultiply(dual)); bool curveOk=false;int curveIt=1;
            for(;curveIt<=cfg.MaxIterations;curveIt++)
            {
                var oldB=b.Clone();
                // Applies the entropy prox to the primal split variable.
                var proxT=t.Map(v=>EntropyProx(v,cfg.EntropyWeight));
                // Pulls the dual into the ball of the given radius around obs: a gap of norm 0.2
                // with radius 0.05 is scaled by 0.25.
                var tmp=dual-obs;var maskedDual=obs+tmp*Math.Min(1,radius/Math.Max(tmp.L2Norm(),1e-300));
                var proxD=lu.Solve(proxT+a.TransposeThisAndMultiply(maskedDual));
                // PPXA+ updates with relaxation 1.99, just under the limit of 2.
                var z=2*proxD-b;t+=1.99*(z-proxT);dual+=1.99*(a*z-maskedDual);b+=1.99*(proxD-b);
                if(b.Enumerate().Any(v=>!double.IsFinite(v)))throw new InvalidOperationException("Nonfinite PALMA iterate");
                // A curve stops when b is stable, within the radius plus tolerance, and
                // nonnegative up to tolerance.
                if((b-oldB).L2Norm()<cfg.Tolerance*Math.Max(1,b.L2Norm()) && (a*b-obs).L2Norm()<=radius+cfg.Tolerance && b.Minimum()>=-cfg.Tolerance){curveOk=true;break;}
            }
            var proxA=t.Map(v=>EntropyProx(v,cfg.EntropyWeight));var reference=a*proxA;
            double finalDiff=(reference-obs).L2Norm(),finalSplitGap=(proxA-b).L2Norm();
            // The final prox point must also meet the radius and lie close to b.
            curveOk=curveOk&&finalDiff<=radius+cfg.Tolerance&&finalSplitGap<=cfg.Tolerance*Math.Max(1,b.L2Norm());
            iterations+=Math.Min(curveIt,cfg.MaxIterations);converged&=curveOk;
            // Return the entropy proximal point of the final split variable.
            c.SetColumn(col,proxA*scale);
            // This is the function whose prox EntropyProx computes, evaluated in scaled units and
            // summed over columns.
            objective+=(1-cfg.EntropyWeight)*proxA.L1Norm()+cfg.EntropyWeight*proxA.Where(v=>v>0).Sum(v=>v*Math.Log(v));
            // A per-column record of status, residual, radius, split gap and minimum, reported in
            // the diagnostics.
            columns.Add(new { column=col,ok=curveOk,data_residual=finalDiff,radius,b_minus_proxA=finalSplitGap,minimum=b.Minimum() });
        }
        return Result(p,"palma",d,c,k,objective,converged,iterations,clock,new(){["implementation"]="PPXA+; entropy/L1 under per-curve discrepancy",["output_variant"]="pelbetor-palma-shadow-primal-v1",["modified_from_upstream"]=true,["columns"]=columns});
    }
}
