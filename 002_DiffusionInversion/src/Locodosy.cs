/*
 * Fits diffusion decay data, with rows indexed by increasing b values and columns by points, as
 * sums of exp(-b·D) terms fitted separately inside column windows. Fit splits the columns into
 * non-overlapping half-open windows, picks each window's component count from singular values, and
 * calls FitLocal. FitLocal runs the Simplex minimiser over D, stored in units of 1e-10, and solves
 * the amplitudes linearly at every evaluation. When AutoReduce is set, a window that raises flags
 * or throws is refitted with one fewer component. The per-window D values and amplitudes are then
 * stitched into full-width rows and a reconstruction. LegacyErrorFit, RenderLegacy and
 * ClusterComponents work on those results independently: a Levenberg–Marquardt refit for standard
 * errors, an erf-broadened display, and greedy peak grouping.
 */
using MathNet.Numerics.LinearAlgebra;
namespace DiffusionInversion;
public static class Locodosy {
  static readonly MatrixBuilder<double> M=Matrix<double>.Build;
  /// <summary>
  /// Each run of values above thresholdPercent of the maximum becomes a half-open [start,end)
  /// window, widened by padding on both sides and clipped to the array. A window that starts at or
  /// before the previous end is merged into it. Example: [0,10,0,0,10] at 5% gives a threshold of
  /// 0.5; the runs at 1 and 4 pad to [0,3) and [3,5), and since 3&lt;=3 they merge into [0,5).
  /// </summary>
  public static int[][] Segment(double[] first,double thresholdPercent=5,int padding=1){
    if(first.Length==0||first.Any(x=>!double.IsFinite(x))||!(thresholdPercent>0&&thresholdPercent<100)||padding<0) throw new ArgumentException("Invalid segmentation");
    // A maximum that is not positive yields no windows instead of a zero or negative threshold.
    if(first.Max()<=0) return Array.Empty<int[]>();
    double threshold=first.Max()*thresholdPercent/100; var result=new List<int[]>();
    for(int i=0;i<first.Length;i++) if(first[i]>threshold){int start=i;while(i<first.Length&&first[i]>threshold)i++;int end=Math.Min(first.Length,i+padding);start=Math.Max(0,start-padding);
      if(result.Count>0&&start<=result[^1][1])result[^1][1]=Math.Max(result[^1][1],end);else result.Add([start,end]);}
    return result.ToArray();
  }
  /// <summary>
  /// Returns the smallest count whose cumulative share of the singular-value sum exceeds cutoff,
  /// capped at maximum. Example: s=[9,0.5,0.5] with cutoff 0.9 gives shares 0.9 and then 0.95, so
  /// 2, because 0.9 is not strictly above the cutoff. All-zero data returns 1.
  /// </summary>
  public static int EstimateOrder(double[,] data,double cutoff=.99,int maximum=3){
    if(!(cutoff>0&&cutoff<1)||maximum<1)throw new ArgumentException("Invalid local order options");
    var s=M.DenseOfArray(data).Svd(false).S;double total=s.Sum();if(total==0)return 1;double seen=0;
    for(int i=0;i<s.Count;i++){seen+=s[i]/total;if(seen>cutoff)return Math.Min(maximum,i+1);}
    return Math.Min(maximum,s.Count);
  }
  /// <summary>
  /// Nelder–Mead search: the starting simplex moves each coordinate by 5%, or to 0.00025 when it is
  /// zero. Once budget is spent, evaluations return +infinity without calling fun, and non-finite
  /// objective values become 1e100. Convergence needs both the largest coordinate distance from the
  /// best vertex &lt;= xtol and the value spread &lt;= ftol.
  /// </summary>
  static (double[] X,double F,bool Converged,int Calls) Simplex(Func<double[],double> fun,double[] initial,int budget,int maxIterations,double xtol,double ftol){
    int calls=0;var x=new double[initial.Length+1][];double[] f=new double[initial.Length+1];int n=initial.Length;
    // The n+1 starting vertices must all be evaluated within the budget.
    if(budget<n+1)throw new ArgumentException("Insufficient simplex budget");
    double Evaluate(double[] v){if(calls>=budget)return double.PositiveInfinity;calls++;double r=fun(v);return double.IsFinite(r)?r:1e100;}
    x[0]=(double[])initial.Clone();f[0]=Evaluate(x[0]);
    for(int i=0;i<n;i++){x[i+1]=(double[])initial.Clone();x[i+1][i]=initial[i]==0?.00025:1.05*initial[i];f[i+1]=Evaluate(x[i+1]);}
    bool converged=false;
    for(int iter=0;iter<maxIterations&&calls<budget;iter++){
      // Sorting by value, with ties broken by index, keeps the best vertex at 0 and the worst at
      // n.
      int[] order=Enumerable.Range(0,n+1).OrderBy(i=>f[i]).ThenBy(i=>i).ToArray();x=order.Select(i=>x[i]).ToArray();f=order.Select(i=>f[i]).ToArray();
      if(x.Skip(1).Max(v=>v.Zip(x[0]).Max(t=>Math.Abs(t.First-t.Second)))<=xtol&&f.Max()-f.Min()<=ftol){converged=true;break;}
      var center=Enumerable.Range(0,n).Select(j=>x.Take(n).Average(v=>v[j])).ToArray();
      // Gives center+scale·(center−worst): 1 reflects, 2 expands, 0.5 contracts outside and −0.5
      // contracts inside.
      double[] reflect(double scale)=>center.Zip(x[n]).Select(p=>p.First+scale*(p.First-p.Second)).ToArray();
      var xr=reflect(1);var fr=Evaluate(xr);
      if(fr<f[0]){var xe=reflect(2);var fe=Evaluate(xe);x[n]=fe<fr?xe:xr;f[n]=Math.Min(fe,fr);}
      else if(fr<f[n-1]){x[n]=xr;f[n]=fr;}
      else{bool useExternal=fr<f[n];var xc=reflect(useExternal?.5:-.5);var fc=Evaluate(xc);
        // A failed contraction shrinks every vertex halfway toward the best one, which costs n
        // evaluations; once the budget runs out these return +infinity.
        if(useExternal?fc<=fr:fc<f[n]){x[n]=xc;f[n]=fc;}else for(int i=1;i<=n;i++){x[i]=x[i].Zip(x[0]).Select(p=>(p.First+p.Second)/2).ToArray();f[i]=Evaluate(x[i]);}}
    }
    // The best vertex is searched again because the last step may have left the arrays unsorted.
    int best=Array.IndexOf(f,f.Min());return (x[best],f[best],converged,calls);
  }
  /// <summary>
  /// Entry [i,j] is exp(-b_i·d_j). A non-finite entry, for example from a large negative d, throws,
  /// and the objective functions turn that into a 1e100 penalty.
  /// </summary>
  static Matrix<double> Kernel(double[] b,double[] d){
    var k=M.Dense(b.Length,d.Length,(i,j)=>Math.Exp(-b[i]*d[j]));
    if(k.Enumerate().Any(v=>!double.IsFinite(v)))throw new ArithmeticException("Nonfinite local kernel");return k;}
  /// <summary>
  /// With positive set this uses non-negative least squares; otherwise it uses an SVD least-squares
  /// solve.
  /// </summary>
  static Matrix<double> Amplitudes(Matrix<double> k,Matrix<double> y,bool positive)=>positive?Solvers.Nnls(k,y):k.Svd(true).Solve(y);
  /// <summary>
  /// The "decra" method hands off to Components.Decra and reports 0 calls. The other methods first
  /// fit a single exponential to the row sums, then spread q starting values around its D.
  /// </summary>
  static (double[] Diffusion,Matrix<double> Amplitudes,double[] Mass,bool Converged,int Calls) FitLocal(double[] b,Matrix<double> y,int q,LocodosyOptions o){
    if(o.Method=="decra"){var f=Components.Decra(new(b,y.ToArray(),1,null,null),q);var a=M.DenseOfArray(f.Masses);return(f.Diffusion,a,a.RowSums().ToArray(),f.Converged,0);}
    var total=y.RowSums().ToArray();
    // Starts from [total at the first b, 4], the second entry being D in units of 1e-10.
    var m0=Simplex(v=>{try{return total.Select((z,i)=>Math.Pow(v[0]*Math.Exp(-b[i]*v[1]*1e-10)-z,2)).Sum();}catch(ArithmeticException){return 1e100;}},[total[0],4],o.MaxEvaluations,400,1e-4,1e-4);
    // q/2 is integer division, so the start values span center/f to center·f with f=1.5·(q/2). For
    // q=3, f=1.5 and the three starts are center/1.5, about 1.08·center and 1.5·center. For q=4,
    // f=3.
    double center=m0.X[1];var start=q==1?new[]{center}:Enumerable.Range(0,q).Select(i=>center/(q/2*1.5)+(center*(q/2*1.5)-center/(q/2*1.5))*i/(q-1)).ToArray();
    var fit=Simplex(v=>{try{var k=Kernel(b,v.Select(x=>x*1e-10).ToArray());var a=Amplitudes(k,y,o.Nonnegative);
      // The "outscore" objective turns each component's absolute amplitudes into a profile summing
      // to 1. It returns the column count plus the pairwise dot products, so components whose
      // profiles overlap score worse. A zero row scores 1e100.
      if(o.Method=="outscore"&&q>1){a=a.Map(Math.Abs);for(int i=0;i<q;i++){double s=a.Row(i).Sum();if(s==0)return 1e100;a.SetRow(i,a.Row(i)/s);}double acc=y.ColumnCount;for(int i=0;i<q;i++)for(int j=i+1;j<q;j++){acc+=a.Row(i).DotProduct(a.Row(j));}return acc;}
      return Solvers.SumSquares(k*a-y);}catch(Exception e)when(e is ArithmeticException or ArgumentException){return 1e100;}},start,o.MaxEvaluations,10000,1e-6,1e-6);
    // The D values are sorted ascending and the amplitudes are re-solved, so row i still belongs
    // to diffusion[i].
    var diffusion=fit.X.Select(x=>x*1e-10).Order().ToArray();var am=Amplitudes(Kernel(b,diffusion),y,o.Nonnegative);
    var mass=am.Map(Math.Abs);return(diffusion,am,mass.RowSums().ToArray(),fit.Converged,fit.Calls+m0.Calls);
  }
  /// <summary>
  /// With no options given, the method is "score" with up to 3 components and AutoReduce off,
  /// according to the argument order that LocodosyOptions takes.
  /// </summary>
  public static LocodosyResult Fit(double[] b,double[,] data,LocodosyOptions? options=null,int[][]? windows=null,int[]? orders=null){
    var o=options??new LocodosyOptions("score",3,.99,true,5,5e-9,5,1,10000,false);var sw=System.Diagnostics.Stopwatch.StartNew();
    int nt=data.GetLength(1);var arr=M.DenseOfArray(data);
    if(b.Length<4||data.GetLength(0)!=b.Length||nt==0||b.Any(x=>!double.IsFinite(x)||x<0)||b.Zip(b.Skip(1)).Any(x=>x.Second<=x.First)||data.Cast<double>().Any(x=>!double.IsFinite(x)))throw new ArgumentException("Real finite Y and strictly increasing nonnegative b required");
    if(!new[]{"score","outscore","decra"}.Contains(o.Method)||o.MaxComponents is<1 or>8||o.MaxEvaluations<3||!(o.SvdCutoff>0&&o.SvdCutoff<1)||!(o.MinPercent>=0&&o.MinPercent<100)||!double.IsFinite(o.MaximumD)||o.MaximumD<=0||(o.Method=="decra"&&o.Nonnegative))throw new ArgumentException("Invalid LOCODOSY configuration");
    // Default windows come from the first row, the signal at the smallest b.
    windows??=Segment(arr.Row(0).ToArray(),o.ThresholdPercent,o.PaddingPoints);
    // cover counts how many windows contain each column, so any overlap throws instead of counting
    // an amplitude twice.
    var cover=new int[nt];foreach(var w in windows){if(w.Length!=2||w[0]<0||w[1]>nt||w[0]>=w[1])throw new ArgumentException("Invalid half-open region");for(int i=w[0];i<w[1];i++)if(++cover[i]>1)throw new ArgumentException("Overlapping regions double-count amplitude");}
    if(orders is not null&&orders.Length!=windows.Length)throw new ArgumentException("One order per region required");
    List<LocodosyWindow> result=[];List<string> warnings=[];List<double> D=[];List<double[]> rows=[];
    // The order can exceed neither the window width nor the number of b values minus one.
    for(int wi=0;wi<windows.Length;wi++){var(start,end)=(windows[wi][0],windows[wi][1]);int max=Math.Min(o.MaxComponents,Math.Min(end-start,b.Length-1));
      var y=arr.SubMatrix(0,b.Length,start,end-start);int q=orders is null?EstimateOrder(y.ToArray(),o.SvdCutoff,max):orders[wi];
      if(q<1||q>max)throw new ArgumentException("Invalid local order");int initial=q;var degradation=new List<object>();
      while(true)try{var r=FitLocal(b,y,q,o);var flags=new List<string>();double mt=r.Mass.Sum();var percent=r.Mass.Select(v=>100*v/mt).ToArray();
        if(r.Diffusion.Any(d=>d<0))flags.Add("negative D");if(r.Diffusion.Any(d=>d>o.MaximumD))flags.Add("D above limit");if(percent.Any(v=>v<o.MinPercent))flags.Add("relative contribution below min_percent");
        if(percent.Any(v=>v>100))flags.Add("relative contribution above 100%");if(percent.Any(v=>!double.IsFinite(v)))flags.Add("undefined relative contribution");
        // D values that become equal after rounding at 1e-12 count as duplicates.
        if(r.Diffusion.Select(d=>Math.Round(d*1e12,MidpointRounding.AwayFromZero)).Distinct().Count()<q)flags.Add("duplicate D at native rounding precision");
        degradation.Add(new{order=q,flags=flags.ToArray(),r.Converged});
        if(o.AutoReduce&&o.Method!="outscore"&&q>1&&flags.Count>0){q--;continue;}
        // The condition number is the largest singular value of the kernel divided by the
        // smallest; a zero smallest value makes it infinite, and it is then stored as null.
        double condition=Kernel(b,r.Diffusion).Svd(false).S is var ss?ss[0]/ss[^1]:double.PositiveInfinity;double scale=r.Amplitudes.Enumerate().Max(Math.Abs)/Math.Max(1e-300,y.Enumerate().Max(Math.Abs));
        // The window is marked as suspect when the condition exceeds 1e8 or the largest amplitude
        // is more than 1e4 times the largest data value.
        result.Add(new(start,end,initial,q,r.Diffusion,r.Amplitudes.ToArray(),r.Converged,r.Calls,flags.ToArray(),degradation.ToArray(),double.IsFinite(condition)?condition:null,condition>1e8||scale>10000,null));
        // Each component becomes a full-width row that is zero outside its window, so every column
        // gets amplitudes from at most one window.
        for(int i=0;i<q;i++){D.Add(r.Diffusion[i]);var row=new double[nt];for(int j=start;j<end;j++)row[j]=r.Amplitudes[i,j-start];rows.Add(row);}
        break;
      }catch(Exception e)when(e is ArithmeticException or InvalidOperationException or ArgumentException){degradation.Add(new{order=q,error=e.Message});if(o.AutoReduce&&o.Method!="outscore"&&q>1){q--;continue;}warnings.Add($"window {wi}: {e.Message}");result.Add(new(start,end,initial,0,[],new double[0,end-start],false,0,[],degradation.ToArray(),null,true,e.Message));break;}
    }
    // Stacks every window's component rows in the same order as D.
    var amAll=M.Dense(rows.Count,nt,(i,j)=>rows[i][j]);
    // With no components at all, the reconstruction is all zeros of the data's shape.
    var recon=D.Count==0?new double[b.Length,nt]:(Kernel(b,D.ToArray())*amAll).ToArray();
    return new(D.ToArray(),amAll.ToArray(),recon,windows,result.ToArray(),warnings.ToArray(),sw.Elapsed.TotalSeconds,["Local components are not global molecular identities","LegacyErrorFit, RenderLegacy and ClusterComponents are separate optional display APIs; errors are not calibrated confidence intervals","DECRA physical-eigenvalue guard differs from signed legacy display workflow"]);
  }
  public static LegacyErrorResult LegacyErrorFit(double[] b,double[,] data,double[] diffusion,double[,] amplitudes,int? maxEvaluations=null){
    // The parameters interleave as [scale_i, D_i/1e-10], and the model is Σ_j
    // exp(-b·D_j)·scale_j·a[j,col]. The default budget is 200 calls per parameter.
    var y=M.DenseOfArray(data);var a=M.DenseOfArray(amplitudes);int q=diffusion.Length;int n=b.Length;int f=y.ColumnCount;int np=2*q;int budget=maxEvaluations??200*np;
    if(q==0||n!=y.RowCount||a.RowCount!=q||a.ColumnCount!=f||b.Any(v=>!double.IsFinite(v)||v<0)||diffusion.Any(v=>!double.IsFinite(v))||y.Enumerate().Concat(a.Enumerate()).Any(v=>!double.IsFinite(v))||budget<1)throw new ArgumentException("Invalid legacy refit inputs");
    // The starting values run linearly from 0.95 to 1.05 across the parameters, and each D entry
    // is multiplied by its input value.
    var values=Vector<double>.Build.Dense(np,i=>.95+.1*i/(np-1));for(int i=0;i<q;i++)values[2*i+1]*=diffusion[i]/1e-10;
    (Vector<double> Residuals,Matrix<double> Jacobian) Evaluate(Vector<double> v){
      var ac=Kernel(b,Enumerable.Range(0,q).Select(i=>v[2*i+1]*1e-10).ToArray());
      // Residuals are flattened column by column: index i maps to row i%n and column i/n.
      var residuals=Vector<double>.Build.Dense(n*f,i=>{int row=i%n,col=i/n;double val=-y[row,col];for(int j=0;j<q;j++)val+=ac[row,j]*v[2*j]*a[j,col];return val;});
      // The derivative is shape for a scale and −b·1e-10·shape·scale for a D parameter.
      var jac=M.Dense(n*f,np,(index,col)=>{int row=index%n,comp=col/2;double shape=ac[row,comp]*a[comp,index/n];if(col%2!=0)return -b[row]*1e-10*shape*v[2*comp];return shape;});
      return(residuals,jac);
    }
    var current=Evaluate(values);int calls=1;double damping=1e-3;bool converged=false;
    while(calls<budget){
      var gradient=current.Jacobian.TransposeThisAndMultiply(current.Residuals);var jtj=current.Jacobian.TransposeThisAndMultiply(current.Jacobian);double oldNorm=current.Residuals.DotProduct(current.Residuals);
      if(gradient.InfinityNorm()<=1e-8){converged=true;break;}
      // Marquardt damping scales the diagonal of JᵀJ, with a floor of 1e-12 so that zero columns
      // stay solvable.
      var ad=M.Diagonal(np,np,i=>damping*Math.Max(jtj[i,i],1e-12));var p=(jtj+ad).Solve(-gradient);var trial=values+p;
      try{calls++;var candidate=Evaluate(trial);double norm=candidate.Residuals.DotProduct(candidate.Residuals);
        // An accepted step divides the damping by 3, down to at least 1e-15. Convergence is
        // declared on a relative step below 1e-8 or a relative decrease below 1e-8.
        if(double.IsFinite(norm)&&norm<oldNorm){values=trial;current=candidate;damping=Math.Max(1e-15,damping/3);if(p.L2Norm()<=1e-8*(1e-8+values.L2Norm())||oldNorm-norm<=1e-8*oldNorm){converged=true;break;}}
        else damping*=10;
      }catch(ArithmeticException){damping*=10;}
      // Stops once the damping exceeds 1e30 or becomes non-finite.
      if(!double.IsFinite(damping)||damping>1e30)break;
    }
    // dof is the number of b values minus the parameters. Uncertainties are only defined for
    // positive dof and a Jacobian condition number below 1e12.
    double rss=current.Residuals.DotProduct(current.Residuals);int dof=n-np;var s=current.Jacobian.Svd(false).S;double condition=s[0]/s[^1];bool ok=dof>0&&double.IsFinite(condition)&&condition<1e12;
    double?[] standardError=new double?[q];
    // Each standard error is sqrt(rss/dof·cov[D,D]), converted back from units of 1e-10.
    if(ok){var covariance=current.Jacobian.TransposeThisAndMultiply(current.Jacobian).Inverse();if(covariance.Diagonal().Any(x=>x<0))ok=false;else for(int i=0;i<q;i++)standardError[i]=Math.Sqrt(rss/dof*covariance[2*i+1,2*i+1])*1e-10;}
    double[] scales=Enumerable.Range(0,q).Select(i=>values[2*i]).ToArray();double[] dValues=Enumerable.Range(0,q).Select(i=>values[2*i+1]*1e-10).ToArray();
    return new(scales,dValues,standardError,converged,ok,double.IsFinite(condition)?condition:null,rss,dof,calls,"GNAT legacy display error; native LM; not calibrated intervals");
  }
  public static double[,] RenderLegacy(double[] diffusion,double[,] amplitudes,LegacyErrorResult errors,double[] grid){
    // The grid must be evenly spaced, to a relative tolerance of 1e-8.
    int q=diffusion.Length;int nt=amplitudes.GetLength(1);if(q!=amplitudes.GetLength(0)||q!=errors.Scales.Length||q!=errors.StandardErrorD.Length||grid.Length<2||!grid.All(double.IsFinite)||grid[1]<=grid[0]||grid.Zip(grid.Skip(1)).Any(t=>Math.Abs((t.Second-t.First)/(grid[1]-grid[0])-1)>1e-8))throw new ArgumentException("Invalid legacy display arguments");
    if(!errors.UncertaintyDefined||errors.StandardErrorD.Any(v=>!v.HasValue||!double.IsFinite(v.Value)||v.Value<0))throw new ArgumentException("Undefined display widths; not replaced by zero");
    double spacing=grid[1]-grid[0];var rendered=new double[nt,grid.Length];
    // The erf difference is twice the Gaussian mass inside the grid cell centred at grid[x]. A
    // zero sigma puts 2 inside the cell and 1 exactly on its edge. The output is indexed [column,
    // grid].
    for(int i=0;i<q;i++)for(int x=0;x<grid.Length;x++){double sigma=errors.StandardErrorD[i]!.Value;double delta=grid[x]-diffusion[i];double weight=sigma==0?(Math.Abs(delta)<spacing/2?2:Math.Abs(delta)==spacing/2?1:0):MathNet.Numerics.SpecialFunctions.Erf((delta+spacing/2)/(Math.Sqrt(2)*sigma))-MathNet.Numerics.SpecialFunctions.Erf((delta-spacing/2)/(Math.Sqrt(2)*sigma));for(int j=0;j<nt;j++)rendered[j,x]+=amplitudes[i,j]*errors.Scales[i]*weight;}
    return rendered;
  }
  /// <summary>
  /// Builds a sum of Gaussian bumps at the positions normalised to [0,1] and then picks peaks
  /// greedily, up to 3n times. A height above half of the initial maximum is always taken, and a
  /// height at or below 0.15 of it stops the search.
  /// </summary>
  public static ClusterResult ClusterComponents(double[] diffusion,double[] standardError,double axisHeight,double multiplier=4){
    int n=diffusion.Length;if(n==0||n!=standardError.Length||diffusion.Any(v=>!double.IsFinite(v))||standardError.Any(v=>!double.IsFinite(v)||v<=0)||!double.IsFinite(axisHeight)||axisHeight<=0||!double.IsFinite(multiplier)||multiplier<=0)throw new ArgumentException("Finite D and positive errors/axis height required");
    // When every D is equal, the range is widened slightly so the normalisation does not divide by
    // zero.
    var x=diffusion.Select(v=>v/1e-10).ToArray();var widths=standardError.Select(v=>Math.Abs(v/axisHeight)*multiplier).ToArray();double lo=x.Min(),hi=x.Max();if(hi==lo){lo-=1e-4*(1+Math.Abs(lo));hi+=1e-4*(1+Math.Abs(hi));}
    var xNorm=x.Select(v=>Math.Clamp((v-lo)/(hi-lo),0,1)).ToArray();var y=xNorm.Select(v=>Enumerable.Range(0,n).Sum(j=>Math.Exp(-4*Math.Pow((v-xNorm[j])/widths[j],2)))).ToArray();
    double axisMax=y.Max();List<double> peaks=[];
    for(int iteration=0;iteration<3*n;iteration++){int best=Array.IndexOf(y,y.Max());double height=y[best];if(height<=0)break;var ratio=height/axisMax;var fused=ratio>.5;
      if(!fused){if(ratio<=.15)break;double[,]? nearest=null;
        // distance[i,j]=Δ²/(w_i·w_j) from an existing peak. A later peak's matrix replaces the
        // kept one only when every entry is smaller.
        foreach(double p in peaks){var distance=new double[n,n];for(int i=0;i<n;i++)for(int j=0;j<n;j++)distance[i,j]=(xNorm[best]-p)/widths[i]*(xNorm[best]-p)/widths[j];if(nearest is null||Enumerable.Range(0,n*n).All(i=>distance[i%n,i/n]<nearest[i%n,i/n]))nearest=distance;}
        // A mid-height candidate is taken only when ratio+sqrt(v)>=1 holds for every entry of the
        // kept matrix.
        fused=nearest is not null&&nearest.Cast<double>().All(v=>ratio+Math.Sqrt(v)>=1);}
      // An accepted peak subtracts a bump widened by 1.25, clamped at zero; a rejected point is
      // simply set to zero.
      if(fused){peaks.Add(xNorm[best]);for(int j=0;j<n;j++)y[j]=Math.Max(0,y[j]-height*Math.Exp(-4*Math.Pow((xNorm[best]-xNorm[j])/(1.25*widths[j]),2)));}else y[best]=0;
    }
    // Peaks and widths are mapped back from [0,1] to D units.
    return new(peaks.Select(v=>(v*(hi-lo)+lo)*1e-10).ToArray(),widths.Select(v=>v*(hi-lo)*1e-10).ToArray(),"Legacy fuzzy display candidates, axis-height dependent; not molecular assignments");
  }
}
