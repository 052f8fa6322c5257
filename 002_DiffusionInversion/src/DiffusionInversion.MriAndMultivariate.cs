using System.Diagnostics; using System.Globalization; using System.Runtime.InteropServices; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using MathNet.Numerics; using MathNet.Numerics.LinearAlgebra; using MathNet.Numerics.LinearAlgebra.Factorization; using MathNet.Numerics.Optimization; using MathNet.Numerics.Statistics;
namespace DiffusionInversion;
/// <summary>
/// Diffusion-MRI fits that time themselves with a Stopwatch and return the fitted coefficients
/// together with the prediction and the residual (prediction minus data).
/// </summary>
public static class Mri
{
 static readonly MatrixBuilder<double>M=Matrix<double>.Build;
 // D_ik=exp(-shape*log(1+tr(X_i T_k)/shape)), shape<=0 gives exp(-tr(X_i T_k)); weights by NNLS or by signed damped SVD
 public static MowResult Mow(double[,] encoding,double[,] directions,double[,] data,double parallel,double perpendicular,double shape=1,double? ridge=null,double[,] shellDirections=null,double? radius=null,double? diffusionTime=null)
 {var sw=Stopwatch.StartNew();var (E,Y)=Structured.Inputs(encoding,data);var U=M.DenseOfArray(directions);int N=E.RowCount,K=U.RowCount;if(!new[]{3,6}.Contains(E.ColumnCount)||K<1||U.ColumnCount!=3||U.Enumerate().Any(v=>!double.IsFinite(v))||Enumerable.Range(0,K).Any(j=>Math.Abs(U.Row(j).L2Norm()-1)>1e-10)||new[]{parallel,perpendicular,shape}.Any(v=>!double.IsFinite(v))||Math.Min(parallel,perpendicular)<=0)throw new ArgumentException("Encoding N x 3/6, unit directions, positive eigenvalues required");
  // Each measurement i gets a 3x3 encoding matrix X. Three columns are read as a b-vector and
  // expanded to its outer product. Six columns are read as the xx, yy, zz, xy, xz, yz entries of a
  // symmetric tensor. That tensor is rejected if its smallest eigenvalue is below minus 1e-12
  // times the largest magnitude.
  var D=M.Dense(N,K);for(int i=0;i<N;i++){Matrix<double>X;if(E.ColumnCount==3)X=E.Row(i).OuterProduct(E.Row(i));else{X=M.DenseOfArray(new double[,]{{E[i,0],E[i,3],E[i,4]},{E[i,3],E[i,1],E[i,5]},{E[i,4],E[i,5],E[i,2]}});var r=X.Evd(Symmetricity.Symmetric).EigenValues.Select(z=>z.Real).ToArray();if(r.Min()<-1e-12*Math.Max(1,r.Max(Math.Abs)))throw new ArgumentException("Encoding tensor must be PSD");}
  // T_k has eigenvalue parallel along direction k and perpendicular across it. With shape=1 and
  // x=tr(X T)=1, the atom is exp(-log 2)=0.5. With shape<=0 the same x gives exp(-1)≈0.368.
  for(int k=0;k<K;k++){var T=perpendicular*M.DenseIdentity(3)+(parallel-perpendicular)*U.Row(k).OuterProduct(U.Row(k));double x=(X*T).Trace();D[i,k]=shape<=0?Math.Exp(-x):Math.Exp(-shape*Math.Log(1+x/shape));}}
  // Whichever branch runs sets all three of these values, and they are reported in the result.
  Matrix<double>L;string method;bool nonnegative;
  // The damped branch uses filter factors s/(s²+ridge²) on the thin SVD, so for s=2 and ridge=1
  // the factor is 0.4 instead of 1/s=0.5. With ridge=0, zero singular values get a factor of 0
  // instead of dividing by zero. Weights from this branch may be negative.
  if(ridge==null){L=Solvers.Nnls(D,Y);method="nnls";nonnegative=true;}else{if(!double.IsFinite(ridge.Value)||ridge<0)throw new ArgumentException("Nonnegative damping required");var svd=D.Svd(true);int m=svd.S.Count;var ds=svd.S.Map(s=>s*s+ridge.Value*ridge.Value>0?s/(s*s+ridge.Value*ridge.Value):0,Zeros.Include);L=svd.VT.SubMatrix(0,m,0,K).Transpose()*M.DiagonalOfDiagonalVector(ds)*svd.U.SubMatrix(0,N,0,m).TransposeThisAndMultiply(Y);method="signed_damped_svd";nonnegative=false;}
  // The shell matrix evaluates, for each shell direction v and fibre k, the exponent
  // v'T_k⁻¹v·radius²/(4·diffusionTime), using the closed-form inverse of the two-eigenvalue
  // tensor. The result is divided by sqrt(det T_k)=sqrt(parallel·perpendicular²). Its prediction
  // uses the weights already fitted above.
  Matrix<double>shell=null,predictedShell=null;if(shellDirections!=null){var V=M.DenseOfArray(shellDirections);if(V.RowCount<1||V.ColumnCount!=3||V.Enumerate().Any(v=>!double.IsFinite(v))||Enumerable.Range(0,V.RowCount).Any(j=>Math.Abs(V.Row(j).L2Norm()-1)>1e-10)||radius==null||diffusionTime==null||!double.IsFinite(radius.Value)||!double.IsFinite(diffusionTime.Value)||radius<0||diffusionTime<=0)throw new ArgumentException("Explicit shell directions/radius/time required");shell=M.Dense(V.RowCount,K,(i,j)=>Math.Exp(-radius.Value*radius.Value/(4*diffusionTime.Value)*(1/perpendicular-(parallel-perpendicular)/(parallel*perpendicular)*Math.Pow(V.Row(i).DotProduct(U.Row(j)),2)))/Math.Sqrt(parallel*perpendicular*perpendicular));predictedShell=shell*L;}
  // The residual is pred minus Y, so positive entries mean the model overshoots the data.
  var pred=D*L;return new MowResult(L.ToArray(),D.ToArray(),pred.ToArray(),(pred-Y).ToArray(),method,nonnegative,sw.Elapsed.TotalSeconds,predictedShell?.ToArray(),shell?.ToArray(),"diffusion_MRI_tensor_or_Wishart_dictionary",false);
 }
 // Even real spherical harmonic coefficients by least squares (pseudoinverse).
 // Funk-Radon scaling per even degree l is the product of -(l-1)/l, repeated for 2l+1 coefficients.
 public static QbiResult Qbi(double[,] basis,double[,] data,int degree){var sw=Stopwatch.StartNew();var (B,Y)=Structured.Inputs(basis,data);if(degree<0||degree%2!=0||B.ColumnCount!=(degree+1)*(degree+2)/2)throw new ArgumentException("Even degree and matching real harmonic basis required");var c=B.PseudoInverse()*Y;var scale=new List<double>();double sign=1;for(int l=0;l<=degree;l+=2){if(l>0)sign*=-(l-1.0)/l;scale.AddRange(Enumerable.Repeat(sign,2*l+1));}var cpd=M.DiagonalOfDiagonalArray(scale.ToArray())*c;var pred=B*c;return new QbiResult(c.ToArray(),cpd.ToArray(),scale.ToArray(),pred.ToArray(),(pred-Y).ToArray(),sw.Elapsed.TotalSeconds,"diffusion_MRI_QBI",false);}
}
/// <summary>
/// Mean holds the row means removed before whitening. Prediction adds them back.
/// </summary>
public sealed record IcaResult(double[,] Sources,double[,] Mixing,double[] Mean,double[,] Prediction,bool Converged,int Iterations);
/// <summary>
/// Factors holds one matrix per mode, each of size dimension by rank.
/// </summary>
public sealed record CpResult(double[][,] Factors,double[,,] Prediction,double Objective,bool Converged,int Iterations);
// FastICA with tanh nonlinearity and symmetric decorrelation; whitening from the SVD of the row-centred data
public static class Multivariate
{
 static readonly MatrixBuilder<double>M=Matrix<double>.Build;
 /// <summary>
 /// Whitening is scaled by sqrt(column count), so Z Z'/n is the identity. Each sweep applies the
 /// tanh fixed-point update and then symmetric decorrelation (N N')^(-1/2) N. The change measure
 /// ignores sign, so a row that flips sign still counts as converged.
 /// </summary>
 public static IcaResult FastIca(double[,] data,int rank=2,int maxIterations=500,double tolerance=1e-8){var Y=M.DenseOfArray(data);if(rank<1||rank>Math.Min(Y.RowCount,Y.ColumnCount)||Y.Enumerate().Any(v=>!double.IsFinite(v)))throw new ArgumentException("ICA data/rank");var mu=Y.RowSums()/Y.ColumnCount;var X=M.Dense(Y.RowCount,Y.ColumnCount,(i,j)=>Y[i,j]-mu[i]);var svd=X.Svd(true);if(svd.S[rank-1]<=1e-14*svd.S[0])throw new InvalidOperationException("ICA singular rank");var whitening=M.Dense(rank,Y.RowCount,(i,j)=>svd.U[j,i]/svd.S[i]*Math.Sqrt(Y.ColumnCount));var Z=whitening*X;var W=M.DenseIdentity(rank);bool converged=false;int it=1;for(;it<=maxIterations;it++){var G=(W*Z).Map(Math.Tanh,Zeros.Include);var g=G.Map(v=>1-v*v,Zeros.Include).RowSums()/Y.ColumnCount;var N=G*Z.Transpose()/Y.ColumnCount-M.DiagonalOfDiagonalVector(g)*W;var e=(N*N.Transpose()).Evd(Symmetricity.Symmetric);var ev=e.EigenValues.Select(z=>z.Real).ToArray();if(ev.Any(v=>v<=1e-30))throw new InvalidOperationException("ICA singular update");N=e.EigenVectors*M.Diagonal(rank,rank,i=>1/Math.Sqrt(ev[i]))*e.EigenVectors.Transpose()*N;double change=(N*W.Transpose()).Diagonal().Select(v=>Math.Abs(Math.Abs(v)-1)).Max();W=N;if(change<tolerance){converged=true;break;}}
  // Mixing is the pseudoinverse of the combined unmixing and whitening map. Prediction is
  // therefore a rank-limited reconstruction of the data with the mean restored. If the loop runs
  // out without converging, it ends at maxIterations+1, so Math.Min reports maxIterations.
  var sources=W*Z;var mixing=(W*whitening).PseudoInverse();var pred=mixing*sources;for(int i=0;i<pred.RowCount;i++)for(int j=0;j<pred.ColumnCount;j++)pred[i,j]+=mu[i];return new IcaResult(sources.ToArray(),mixing.ToArray(),mu.ToArray(),pred.ToArray(),converged,Math.Min(it,maxIterations));}
 // Three-way CP decomposition by alternating least squares, optionally nonnegative.
 public static CpResult Parafac(double[,,] tensor,int rank=2,bool nonnegative=true,int maxIterations=500,double tolerance=1e-8)
 {var dims=new[]{tensor.GetLength(0),tensor.GetLength(1),tensor.GetLength(2)};if(rank<1||dims.Any(n=>n<1))throw new ArgumentException("CP dimensions");var factors=Enumerable.Range(0,3).Select(m=>M.Dense(dims[m],rank,(i,j)=>(.5+(i*rank+j)/(double)Math.Max(1,dims[m]*rank-1))*(1+.03*m)+.2*Math.Sin((i*rank+j)*(m+1)+1))).ToArray();double old=double.PositiveInfinity,obj=old;var pred=new double[dims[0],dims[1],dims[2]];bool converged=false;int it=1;
 // Factors start from fixed formula values, so repeated runs give the same result. For each mode,
 // the Khatri-Rao matrix of the other two factors has row index ia·dims[b]+ib, and rhs unfolds the
 // tensor in that same row order. For example, when mode=0, a=1 and b=2. The solve gives the new
 // factor transposed. Each updated factor is used at once by the next mode within the same sweep.
 for(;it<=maxIterations;it++){for(int mode=0;mode<3;mode++){int[]others=Enumerable.Range(0,3).Where(m=>m!=mode).ToArray();int a=others[0],b=others[1];var kr=M.Dense(dims[a]*dims[b],rank,(i,j)=>factors[a][i/dims[b],j]*factors[b][i%dims[b],j]);var rhs=M.Dense(dims[a]*dims[b],dims[mode],(row,col)=>{int[]c=new int[3];c[mode]=col;c[a]=row/dims[b];c[b]=row%dims[b];return tensor[c[0],c[1],c[2]];});var sol=nonnegative?Solvers.Nnls(kr,rhs):kr.Svd(true).Solve(rhs);factors[mode]=sol.Transpose();}
  // The objective is the summed squared error of the reconstruction after a full sweep. old starts
  // at infinity, so convergence can only be declared from the second sweep onward, using a
  // relative tolerance floored at 1.
  obj=0;for(int i=0;i<dims[0];i++)for(int j=0;j<dims[1];j++)for(int k=0;k<dims[2];k++){double s=0;for(int r=0;r<rank;r++)s+=factors[0][i,r]*factors[1][j,r]*factors[2][k,r];pred[i,j,k]=s;obj+=Math.Pow(s-tensor[i,j,k],2);}if(double.IsFinite(old)&&Math.Abs(old-obj)<=tolerance*Math.Max(1,old)){converged=true;break;}old=obj;}
 // The returned pred and obj come from the last completed sweep.
 return new CpResult(factors.Select(f=>f.ToArray()).ToArray(),pred,obj,converged,Math.Min(it,maxIterations));}
 /// <summary>
 /// Each region selects distinct, in-range data columns, and an empty region is rejected. The
 /// region is refitted against the same B and noise settings. Whatever options are supplied, Method
 /// is overridden to "score".
 /// </summary>
 public static FitResult[] LocalScore(DiffusionProblem p,int[][] regions,VpOptions options=null)=>regions.Select(ids=>{if(ids.Length==0||ids.Distinct().Count()!=ids.Length||ids.Any(i=>i<0||i>=p.Y.ColumnCount))throw new ArgumentException("Invalid region");var Y=M.Dense(p.Y.RowCount,ids.Length,(i,j)=>p.Y[i,ids[j]]);return Components.FitVp(new DiffusionProblem(p.B,Y.ToArray(),1,p.Sigma,p.Covariance?.ToArray()),(options??new VpOptions(1,1e-12,1e-8,4,1000,1e-9,true,"vp",null,null,null,0.5))with{Method="score"});}).ToArray();
}
