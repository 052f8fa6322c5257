/*
 * Turns JSON parameter objects into JSON results for diffusion calibration, and rejects bad input
 * with ArgumentException through Need. Run picks the operation by name. Shape feeds Timing, which
 * gives effective diffusion time and H, and Encoding calls Timing for each acquisition to build b
 * values in one of three modes. Fit estimates a reference diffusion coefficient from signal
 * against b. Temperature output goes into Correction, and Correction output goes into Apply, which
 * rescales a diffusion measure by f_total. BrukerRows reads acquisition folders into rows with the
 * fields that Encoding checks.
 */
using MathNet.Numerics.LinearAlgebra;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace DiffusionInversion;
public static class Calibration{
 static JsonNode N(object? v)=>JsonSerializer.SerializeToNode(v)!;
 /// <summary>
 /// Node values are deep-cloned because a JsonNode can have only one parent, and attaching a node
 /// that is already owned elsewhere throws. A repeated key overwrites the earlier one.
 /// </summary>
 static JsonObject O(params (string k,object? v)[] f){var o=new JsonObject();foreach(var(k,v)in f)o[k]=v is JsonNode n?n.DeepClone():JsonSerializer.SerializeToNode(v);return o;}
 static void Need(bool ok,string why){if(!ok)throw new ArgumentException(why);}
 /// <summary>
 /// A missing key or a JSON null gives the fallback. A value of the wrong JSON type throws instead
 /// of falling back. Because D defaults to NaN, a missing required number is later rejected by Pos.
 /// </summary>
 static string S(JsonNode p,string k,string fallback="")=>p[k]?.GetValue<string>()??fallback;
 static double D(JsonNode p,string k,double fallback=double.NaN)=>p[k]?.GetValue<double>()??fallback;
 static bool B(JsonNode p,string k,bool fallback=false)=>p[k]?.GetValue<bool>()??fallback;
 /// <summary>
 /// Requires a finite value that is strictly positive, or non-negative when zero is true. It
 /// returns the value so it can be used inline.
 /// </summary>
 static double Pos(double x,bool zero=false){Need(double.IsFinite(x)&&(zero?x>=0:x>0),"Invalid positive parameter");return x;}
 static double[]Vec(JsonNode p){Need(p is JsonArray,"Expected numeric vector");var a=p.AsArray().Select(x=>x!.GetValue<double>()).ToArray();Need(a.Length>0&&a.All(double.IsFinite),"Invalid vector");return a;}
 static string[]Warn(JsonNode p)=>p is JsonArray a?a.Select(x=>x!.GetValue<string>()).ToArray():Array.Empty<string>();
 /// <summary>
 /// Max and Min throw on an empty array, so callers pass non-empty arrays, for example from Vec.
 /// </summary>
 static double Range(double[]a)=>a.Max()-a.Min();
 /// <summary>
 /// Operations unpack their parameters here. Missing stokes inputs arrive as NaN and fail in Pos.
 /// </summary>
 public static JsonNode Run(string op,JsonNode p)=>op switch{
  "shape"=>Shape(S(p,"shape")),"timing"=>Timing(p),"encoding"=>Encoding(p),"temperature"=>Temperature(p),
  "stokes"=>O(("diffusion_m2_s",Stokes(D(p,"temperature_k"),D(p,"viscosity_pa_s"),D(p,"radius_angstrom")))),
  "arrhenius"=>Arrhenius(p),"fit"=>Fit(p),"correction"=>Correction(p),"apply"=>Apply(p["measure"]!,p["correction"]!),
  "bruker"=>BrukerRows(p["paths"]!.AsArray().Select(x=>x!.GetValue<string>()).ToArray(),p["record_ids"]?.AsArray()?.Select(x=>x!.GetValue<string>()).ToArray(),p["mapping"]),
  _=>throw new ArgumentException("Unknown calibration operation")};
 /// <summary>
 /// The first tuple element is emitted as area_squared, and lambda is always 0.5. For rectangle,
 /// area 1 and kappa 1/3 give c_monopolar 1/3 and c_bipolar 1/3. For sine, area is 4/π² ≈ 0.405 and
 /// kappa is 0.375.
 /// </summary>
 public static JsonObject Shape(string shape){(double lam,double kap)s=shape switch{"rectangle"=>(1,1/3.0),"sine"=>((4/Math.Pow(Math.PI,2)),0.375),"sine_squared"=>(0.25,1/3.0+5/(8*Math.Pow(Math.PI,2))),"trapezoid10"=>(0.81,.34909465020576132),"smsq10"=>(0.81,.34732510288065843+23/(1080*Math.Pow(Math.PI,2))),_=>throw new ArgumentException("Unknown symmetric gradient shape")};double A=s.lam;double K=s.kap;return O(("area_squared",A),("lambda",1/2.0),("kappa",K),("c_monopolar",1-2*K),("c_bipolar",(1-K)/2));}
 /// <summary>
 /// tau2 defaults to tau. Each of the n blocks (2 for double families) must fit delta plus its
 /// trailing delay: 0 for monopolar families, the larger tau for double_bipolar, otherwise tau. F_s
 /// and H_s3 are added to the shape object, so the result also carries area_squared and kappa.
 /// Example: rectangle monopolar, delta 2 ms, Delta 100 ms, ell = 0.1 − (1/3)(0.002) ≈ 0.09933 s, F
 /// equals ell, and H = 4e-6·0.09933 ≈ 3.97e-7 s³. The legacy model is accepted only for bipolar
 /// smsq10.
 /// </summary>
 public static JsonObject Timing(JsonNode p){double d=Pos(D(p,"delta_s"));double Delta=Pos(D(p,"Delta_s"));double t=Pos(D(p,"tau_s",0),true);double t2=Pos(D(p,"tau2_s",t),true);string f=S(p,"family");Need(new[]{"monopolar","bipolar","one_shot","double_monopolar","double_bipolar"}.Contains(f),"Unknown pulse family");bool m=f=="monopolar"||f=="double_monopolar";int n=f.StartsWith("double_")?2:1;double trail=m?0:n==2?Math.Max(t,t2):t;Need(Delta/n>=d+trail,"Overlapping gradient blocks; review total Delta and delays");var s=Shape(S(p,"shape"));double k=D(s,"kappa");double ell;if(S(p,"model","analytic")=="legacy_smsq_032525"){Need(f=="bipolar"&&S(p,"shape")=="smsq10","Legacy coefficient specific to SMSQ bipolar");ell=Delta-.32525*d-t/2;}else{Need(S(p,"model","analytic")=="analytic","Unknown timing model"); if(f=="one_shot"){double a=D(p,"alpha");double q=D(p,"m_os");Need(double.IsFinite(a)&&Math.Abs(a)<1&&(q==1||q==-1),"Invalid one-shot alpha/m");ell=Delta+(k-.5)*(a*a*(1+q*q)+2)*d/4+(d+2*t)*(a*a*(1+q*q)+2*a*(1-q)-2)/8;}else ell=Delta-(f=="monopolar"?(1-2*k)*d:f=="bipolar"?(1-k)*d/2+t/2:f=="double_monopolar"?2*(1-2*k)*d:(1-k)*d+(t+t2)/2);}double F=Pos(D(s,"area_squared")*ell);s["F_s"]=F;s["H_s3"]=d*d*F;return s;}
 /// <summary>
 /// An acquisition without an id reads as "", so two such rows count as duplicates. tau_s is
 /// required on every acquisition, because NaN fails Pos even when zero is allowed. All
 /// acquisitions must share Delta, delta and tau within 1e-12 + 1e-10·|first value|, because a
 /// single profile timing is applied to the whole ramp.
 /// </summary>
 public static JsonObject Encoding(JsonNode q){var a=q["profile"]!;Need(B(a,"reviewed"),"Calibration requires reviewed profile");foreach(var k in new[]{"id","source","reviewer","review_date","probe","pulse_program","gradient_shape","nucleus"})Need(!string.IsNullOrWhiteSpace(S(a,k)),"Missing profile "+k);var acqs=q["acquisitions"]!.AsArray();int n=acqs.Count;Need(n>=2,"At least two acquisitions required");var ids=acqs.Select(r=>S(r!,"id")).ToArray();Need(ids.Distinct().Count()==n,"Duplicate acquisition IDs");string mode=S(a,"mode");Need(new[]{"external_standard","absolute_gradient","provided_b"}.Contains(mode),"Unknown encoding mode");Need((a["reference"]==null||mode=="external_standard")&&(a["g100"]==null||mode=="absolute_gradient"),"Do not combine instrumental calibrations");foreach(var r in acqs)foreach(var k in new[]{"probe","pulse_program","gradient_shape","nucleus"})Need(S(r!,k).Trim().Equals(S(a,k).Trim(),StringComparison.OrdinalIgnoreCase),"Acquisition/profile mismatch: "+k);foreach(var k in new[]{"Delta_s","delta_s","tau_s"}){double base0=Pos(D(acqs[0]!,k),k=="tau_s");foreach(var r in acqs)Need(Math.Abs(Pos(D(r!,k),k=="tau_s")-base0)<=1e-12+1e-10*Math.Abs(base0),"Mixed timing: keep ramps separate");}
 // inputs is a list of {id, value} pairs. It must name every acquisition ID exactly once, and the
 // dictionary reorders values into acquisition order. The distinct check runs before ToDictionary,
 // which would throw on a duplicate key. provided_b cannot work without this list.
 double[]?raw=null;if(q["inputs"]is JsonArray ins){Need(mode!="external_standard","External profile uses recorded percentages");var inIds=ins.Select(r=>S(r!,"id")).ToArray();Need(inIds.Length==n&&inIds.Distinct().Count()==n&&inIds.ToHashSet().SetEquals(ids),"Encoding IDs must match exactly once");var map=ins.ToDictionary(r=>S(r!,"id"),r=>D(r!,"value"));raw=ids.Select(id=>map[id]).ToArray();Need(raw.All(double.IsFinite),"Nonfinite input list");}else Need(mode!="provided_b","Explicit per-acquisition b list required");
 // In provided_b mode, s/mm2 values are multiplied by 1e6. In the other modes, the profile's
 // timing template supplies shape, family and model, and the acquisition supplies the three
 // delays. Every Timing field is copied into the output row, and cloning is needed because those
 // nodes still belong to td.
 var outAcqs=new JsonArray();var b=new double[n];for(int i=0;i<n;i++){var r=acqs[i]!;var x=r.DeepClone().AsObject();double bi;if(mode=="provided_b"){string u=S(a,"input_unit");Need(u=="s/m2"||u=="s/mm2","Unknown b unit");bi=raw![i]*(u=="s/mm2"?1e6:1);x["input_value"]=raw[i];x["input_unit"]=u;}else{JsonNode time=a["timing"]!.DeepClone();foreach(var k in new[]{"Delta_s","delta_s","tau_s"})time[k]=D(r!,k);var td=Timing(time);x["timing"]=time;foreach(var kv in td)x[kv.Key]=kv.Value?.DeepClone();
  // external_standard scales by the reference measured under its own timing: grad2 =
  // (H_ref/H)·D_ref/slope, b = (pct/100)²/grad2. Example: equal H, D_ref 2e-9, slope 4 give grad2
  // 5e-10 and b100 2e9 s/m², so 50 % gives 5e8. absolute_gradient uses b = γ²g²H. A 1H gamma must
  // be within 0.1 % of the rad/s/T value. Percent input scales g100. An explicit list is converted
  // directly and must not be combined with g100. effective_area divides g by sqrt(area_squared).
  if(mode=="external_standard"){var rf=a["reference"]!;Need(S(rf,"nucleus")==S(a,"nucleus")&&S(rf,"axis")=="fraction_squared","Reference nucleus/normalization mismatch");double href=D(Timing(rf["timing"]!),"H_s3");double grad2=href/D(td,"H_s3")*Pos(D(rf,"diffusion_m2_s"))/Pos(D(rf,"slope_abs"));double pct=D(r!,"percent");Need(double.IsFinite(pct)&&Math.Abs(pct)<=100,"Invalid gradient percentage");bi=Math.Pow(pct/100,2)/grad2;x["C_inst_1e9"]=1e9*grad2;x["b100_s_m2"]=1/grad2;x["input_value"]=pct;x["input_unit"]="percent";x["reference_H_s3"]=href;}else{Need(B(a,"gradient_verified"),"Absolute gradient calibration must be verified");double gamma=Pos(D(a,"gamma_rad_s_t"));string amp=S(a,"amplitude");Need(amp=="peak"||amp=="effective_area","RMS/integral amplitudes unsupported");if(S(a,"nucleus")=="1H")Need(Math.Abs(gamma/2.6752218708e8-1)<1e-3,"1H gamma must be in rad/s/T, not Hz/T");double gSi,input;if(raw==null){Need(S(a,"input_unit")=="percent","Direct gradients require ID list");input=D(r!,"percent");Need(double.IsFinite(input)&&Math.Abs(input)<=100,"Invalid percent");var g=a["g100"]!;gSi=input/100*EncodingPhysics.GradientToSi(new[]{Pos(D(g,"value"))},S(g,"unit"))[0];}else{Need(a["g100"]==null&&S(a,"input_unit")!="percent","Direct gradients must not combine with G100");input=raw[i];gSi=EncodingPhysics.GradientToSi(new[]{input},S(a,"input_unit"))[0];}double effAmp=amp=="effective_area"?gSi/Math.Sqrt(D(td,"area_squared")):gSi;bi=gamma*gamma*effAmp*effAmp*D(td,"H_s3");x["input_value"]=input;x["input_unit"]=S(a,"input_unit");x["gradient_t_m"]=gSi;x["peak_gradient_t_m"]=effAmp;}}Need(double.IsFinite(bi)&&bi>=0,"Invalid b");b[i]=bi;x["b_s_m2"]=bi;outAcqs.Add(x);}
 // At least two distinct b values are required, because a decay fit cannot use a single b.
 Need(b.Distinct().Count()>=2,"Need distinct b values");var warnings=new List<string>{"TE is an instrument reading, not a calibrated sample temperature","Pulse-family mapping and effective delays require chronogram review"};if(B(a,"comparison_only"))warnings.Add("COMPARISON_ONLY profile");return O(("schema","dosy-calibration-1"),("mode",mode),("profile",a),("acquisitions",outAcqs),("b_s_m2",b),("diffusion_unit","m2/s"),("warnings",warnings),("uncertainty","Reference, gradient, thermal model and peak selection uncertainties are not inferred"));}
 /// <summary>
 /// Example: temperatures 298 and 300 K with the default 293 K reference and ratio 1 give a mean of
 /// 299, a factor of 293/299 ≈ 0.980 and a drift warning, since the range of 2 K exceeds 1 K. When
 /// disabled, the factor is 1 and the output temperature is the mean.
 /// </summary>
 public static JsonObject Temperature(JsonNode p){double[]temps=Vec(p["temperatures_k"]!);Need(temps.All(x=>x>0),"Positive temperatures required");double r=Pos(D(p,"reference_k",293));double eta=Pos(D(p,"viscosity_ratio",1));bool en=B(p,"enabled",true);string src=S(p,"source","TE");Need(src=="TE"||src=="manual","Explicit temperature source required");var warn=new List<string>();if(Range(temps)>1)warn.Add("TEMPERATURE_DRIFT_OVER_1K");if(eta==1)warn.Add("FIXED_VISCOSITY: T ratio alone does not correct viscosity");return O(("temperatures_k",temps),("mean_k",temps.Average()),("minimum_k",temps.Min()),("maximum_k",temps.Max()),("range_k",Range(temps)),("source",src),("enabled",en),("reference_k",r),("output_k",en?r:temps.Average()),("viscosity_ratio",eta),("factor",en?r/temps.Average()*eta:1),("warnings",warn));}
 /// <summary>
 /// This is the Stokes–Einstein relation kT/(6πηr) with the SI Boltzmann constant. The literal is
 /// 6π, and the radius is converted from ångström to metres by 1e-10.
 /// </summary>
 public static double Stokes(double temperature,double viscosity,double radiusAngstrom)=>1.380649e-23*Pos(temperature)/(18.84955592153876*Pos(viscosity)*Pos(radiusAngstrom)*1e-10);
 /// <summary>
 /// Each temperature gets an Arrhenius-scaled D from the reference point. The result is the
 /// ordinary least-squares slope of u·D_i against u, using Σ(u−ū)·uD / Σ(u−ū)². This works because
 /// Σ(u−ū) = 0, and Range(u) &gt; 0 keeps the denominator non-zero. If every T equals reference_k,
 /// the slope is exactly the reference diffusion.
 /// </summary>
 public static JsonObject Arrhenius(JsonNode p){double[]u=Vec(p["u"]!),T=Vec(p["temperatures_k"]!);Need(u.Length==T.Length&&u.Length>=3&&T.All(v=>v>0)&&u.All(v=>v>=0)&&Range(u)>0,"Invalid thermal observations");double dref=Pos(D(p,"reference_diffusion_m2_s"));double ea=Pos(D(p,"activation_j_mol"));double R=Pos(D(p,"gas_constant",8.314462618));double tr=Pos(D(p,"reference_k"));var pointwise=T.Select(v=>dref*Math.Exp(-ea/R*(1/v-1/tr))).ToArray();double ub=u.Average();double num=0,den=0;for(int i=0;i<u.Length;i++){num+=(u[i]-ub)*u[i]*pointwise[i];den+=Math.Pow(u[i]-ub,2);}return O(("diffusion_m2_s",num/den),("pointwise_diffusion_m2_s",pointwise),("model","free-intercept slope of u*D(T_i) versus u; local Arrhenius approximation"));}
 /// <summary>
 /// b is divided by its maximum so x lies in [0,1], and rates are converted back by dividing by
 /// scale. The covariance defaults to identity, must be symmetric within tolerance, and is whitened
 /// through its Cholesky factor. Abs gives, for a trial rate, the whitened residual sum and the
 /// least-squares amplitude clamped at zero. The log_linear method maps the covariance to log space
 /// as C_ij/(y_i·y_j) and solves [1, −x] by thin QR. The SE uses residual variance SSR/(n−2), or 1
 /// when the covariance is given.
 /// </summary>
 public static JsonObject Fit(JsonNode p){double[]b=Vec(p["b"]!),y=Vec(p["signal"]!);int n=b.Length;Need(n==y.Length&&n>=3&&b.All(v=>v>=0)&&Range(b)>0,"Need three paired observations and varying b");double max=Pos(D(p,"max_scaled_diffusion",100));double scale=b.Max();var x=Vector<double>.Build.DenseOfEnumerable(b.Select(v=>v/scale));var yy=Vector<double>.Build.DenseOfArray(y);bool known=p["covariance"]!=null;var C=Matrix<double>.Build.DenseIdentity(n);if(known){var rows=p["covariance"]!.AsArray();Need(rows.Count==n,"Covariance dimensions");for(int i=0;i<n;i++){var row=Vec(rows[i]!);Need(row.Length==n,"Covariance dimensions");C.SetRow(i,row);}}for(int i=0;i<n;i++)for(int j=0;j<n;j++)Need(double.IsFinite(C[i,j])&&Math.Abs(C[i,j]-C[j,i])<=1e-12+1e-10*Math.Abs(C[j,i]),"Invalid covariance");Matrix<double> L;try{L=C.Cholesky().Factor;}catch(Exception e){throw new ArgumentException("Covariance must be positive definite",e);}var yw=L.Solve(yy);(double ssr,double amp)Abs(double r){var h=L.Solve(x.Map(v=>Math.Exp(-v*r)));double a=Math.Max(0,h.DotProduct(yw)/h.DotProduct(h));return((a*h-yw).DotProduct(a*h-yw),a);}string method=S(p,"method","signal_nonlinear");double rate,A;if(method=="log_linear"){Need(y.All(v=>v>0),"Log fit requires positive observations");var W=Matrix<double>.Build.DenseIdentity(n);if(known)W=C.MapIndexed((i,j,v)=>v/y[i]/y[j]).Cholesky().Factor;var X=Matrix<double>.Build.Dense(n,2,(i,j)=>j==0?1:-x[i]);var Xw=W.Solve(X);var Yw=W.Solve(yy.Map(Math.Log));var coef=Xw.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(Yw);A=Math.Exp(coef[0]);rate=coef[1];Need(rate>0,"No positive diffusion slope");double dev=known?1:(Yw-Xw*coef).DotProduct(Yw-Xw*coef)/(n-2);double se=Math.Sqrt(Xw.TransposeThisAndMultiply(Xw).Inverse()[1,1]*dev)/scale;
  // Prediction, residual and R² are computed in signal space, not log space. R² is null when every
  // signal is equal. Example: an x range of 1 with rate 0.05 gives attenuation 1 − e^−0.05 ≈
  // 0.049, below 0.1, so WEAK_ATTENUATION_RANGE is added.
  var fit1=x.Map(v=>A*Math.Exp(-v*rate));var r1=fit1-yy;var sst=y.Sum(v=>Math.Pow(v-y.Average(),2));double? r2=sst>0?1-r1.DotProduct(r1)/sst:null;var warns=new List<string>();if(rate>=max*.99999999)warns.Add("FIT_AT_UPPER_BOUND");if(r2==null||r2<.98)warns.Add("REFERENCE_R2_BELOW_098");double attenuation=1-Math.Exp(-Range(x.ToArray())*rate);if(attenuation<.1)warns.Add("WEAK_ATTENUATION_RANGE");return O(("diffusion_m2_s",rate/scale),("amplitude",A),("se_diffusion_m2_s",se),("method",method),("prediction",fit1.ToArray()),("residual",r1.ToArray()),("r2_signal",r2),("attenuation_fraction",attenuation),("n",n),("warnings",warns),("uncertainty","Fit-only local SE; excludes calibration/model/selection uncertainty"),("max_scaled_diffusion",max),("covariance_known",known));}
 // A golden-section search over [0, max] minimises the residual sum, running at most 120 steps or
 // until the interval is relatively tiny. The endpoints 0 and max are then compared with the
 // midpoint, so a minimum at a boundary is still found. MinBy keeps the first of tied values. The
 // SE comes from the whitened Jacobian of A·e^(−x·rate) with respect to amplitude and rate, using
 // entry [1,1] of its inverse normal matrix.
 Need(method=="signal_nonlinear","Unknown reference fit");double lo=0,hi2=max,g=(Math.Sqrt(5)-1)/2,c=hi2-g*(hi2-lo),d=lo+g*(hi2-lo),fc=Abs(c).ssr,fd=Abs(d).ssr;for(int it=0;it<120&&hi2-lo>1e-12*(1+lo+hi2);it++){if(fc<fd){hi2=d;d=c;fd=fc;c=hi2-g*(hi2-lo);fc=Abs(c).ssr;}else{lo=c;c=d;fc=fd;d=lo+g*(hi2-lo);fd=Abs(d).ssr;}}rate=new[]{0,max,(lo+hi2)/2}.MinBy(v=>Abs(v).ssr);var b1=Abs(rate);A=b1.amp;Need(A>0&&rate>0,"Uninformative or nondecaying reference");var Jw=L.Solve(Matrix<double>.Build.Dense(n,2,(i,j)=>Math.Exp(-x[i]*rate)*(j==0?1:-A*x[i])));double devv=known?1d:b1.ssr/(n-2);double sem=Math.Sqrt(Jw.TransposeThisAndMultiply(Jw).Inverse()[1,1]*devv)/scale;var fit=x.Map(v=>A*Math.Exp(-v*rate));var resid=fit-yy;double tot=y.Sum(v=>Math.Pow(v-y.Average(),2));double? rr=tot>0?1-resid.DotProduct(resid)/tot:null;var ww=new List<string>();if(rate>=max*.99999999)ww.Add("FIT_AT_UPPER_BOUND");if(rr==null||rr<.98)ww.Add("REFERENCE_R2_BELOW_098");double attenuationFraction=1-Math.Exp(-Range(x.ToArray())*rate);if(attenuationFraction<.1)ww.Add("WEAK_ATTENUATION_RANGE");return O(("diffusion_m2_s",rate/scale),("amplitude",A),("se_diffusion_m2_s",sem),("method",method),("prediction",fit.ToArray()),("residual",resid.ToArray()),("r2_signal",rr),("attenuation_fraction",attenuationFraction),("n",n),("warnings",ww),("uncertainty","Fit-only local SE; excludes calibration/model/selection uncertainty"),("max_scaled_diffusion",max),("covariance_known",known));}
 /// <summary>
 /// Setting either reference value switches the internal correction on, and then both must be
 /// positive. Example: expected 2.0e-9 and measured 2.2e-9 give f_ref ≈ 0.909, and with f_T 0.98
 /// the total is ≈ 0.891. Ratios outside [0.5, 2] only add a warning.
 /// </summary>
 public static JsonObject Correction(JsonNode p){var T=p["temperature"]!;var refJ=p["reference"];bool has=p["measured_reference_m2_s"]!=null||p["expected_reference_m2_s"]!=null;double fr=1;var warn=Warn(T["warnings"]!).ToList();if(has){Need(refJ!=null&&B(refJ,"reviewed"),"Reviewed internal reference required");foreach(var k in new[]{"identity","source","selection","ramp_id"})Need(refJ![k]!=null&&!string.IsNullOrWhiteSpace(refJ[k]!.ToString()),"Missing reference "+k);fr=Pos(D(p,"expected_reference_m2_s"))/Pos(D(p,"measured_reference_m2_s"));if(fr<.5||fr>2)warn.Add("INTERNAL_FACTOR_OUTSIDE_05_2");}double fT=Pos(D(T,"factor"));return O(("internal_enabled",has),("reference",refJ),("measured_reference_m2_s",p["measured_reference_m2_s"]),("expected_reference_m2_s",p["expected_reference_m2_s"]),("temperature",T),("f_ref",fr),("f_T",fT),("f_total",fr*fT),("warnings",warn),("uncertainty","Shared systematics are correlated; no automatic independent quadrature or division by sqrt(number of peaks)"));}
 /// <summary>
 /// Whether masses hold rows is decided from the first entry alone, and then all rows must have
 /// equal length. Base values are kept next to the scaled ones. Log-cell widths do not change under
 /// scaling, because ln(f·e₂) − ln(f·e₁) = ln(e₂/e₁), while linear widths grow by f. Example: edges
 /// 1e-10 and 2e-10 with f 2 and mass 1 give a D-cell density of 1/(2e-10) = 5e9, or a log-cell
 /// density of 1/ln 2 ≈ 1.443.
 /// </summary>
 public static JsonObject Apply(JsonNode m,JsonNode c){Need(m["calibration_correction"]==null,"Correction already applied: use archived base result");Need(S(m,"diffusion_unit")=="m2/s","Declare diffusion_unit=m2/s");string rep=S(m,"representation");Need(new[]{"atoms","uniform_log_cells","uniform_D_cells"}.Contains(rep),"Unsupported density representation");if(B(c,"internal_enabled"))Need(S(m,"ramp_id")==S(c["reference"]!,"ramp_id"),"Internal reference belongs to different ramp");double[]diffusion=Vec(m["diffusion"]!);var mass=m["masses"]!.AsArray();Need(mass.Count==diffusion.Length&&diffusion.All(v=>v>0),"Invalid positive measure");bool matrix=mass[0]is JsonArray;var mv=mass.Select(v=>matrix?Vec(v!)!:new[]{v!.GetValue<double>()}).ToArray();Need(mv.All(v=>v.All(z=>double.IsFinite(z)&&z>=0))&&mv.All(v=>v.Length==mv[0].Length),"Invalid masses");double f=Pos(D(c,"f_total"));var o=m.DeepClone().AsObject();o["base_diffusion_m2_s"]=N(diffusion);o["diffusion"]=N(diffusion.Select(v=>v*f).ToArray());var bd=o["diagnostics"];if(bd!=null){o["base_diagnostics"]=bd.DeepClone();o.Remove("diagnostics");}if(rep!="atoms"){double[]edges=Vec(m["cell_edges_m2_s"]!);Need(edges.Length==diffusion.Length+1&&edges.All(v=>v>0)&&edges.Zip(edges.Skip(1)).All(v=>v.Second>v.First),"Invalid edges");o["base_cell_edges_m2_s"]=N(edges);o["cell_edges_m2_s"]=N(edges.Select(v=>v*f).ToArray());var scale=mv.Select((row,i)=>row.Select(v=>v/(rep=="uniform_log_cells"?Math.Log(edges[i+1])-Math.Log(edges[i]):(edges[i+1]-edges[i])*f)).ToArray()).ToArray();o["density"]=matrix?N(scale):N(scale.Select(v=>v[0]).ToArray());}
 // Predictions stay on the original b axis, as the prediction_coordinate note records.
 o["calibration_correction"]=c.DeepClone();o["prediction_coordinate"]="base acquisition b; equivalent corrected b is base b/f_total";o["output_temperature_k"]=D(c["temperature"]!,"output_k");return o;}
 /// <summary>
 /// A folder containing ser is treated as one multi-record acquisition. It must be the only path,
 /// and it needs one distinct ID per row of the raw data read from it. The built-in mapping is used
 /// only for PULPROG stebpgp1s1d: GPZ6, D20, twice P30, and D16. Any other pulse program needs a
 /// reviewed mapping with a source. Indices must be non-negative whole numbers. Files that exist
 /// among acqus, pulseprogram and gpnam6 are recorded with lowercase SHA-256 hashes.
 /// </summary>
 public static JsonArray BrukerRows(string[]paths,string[]?recordIds=null,JsonNode?mapping=null){var rows=new JsonArray();foreach(var raw0 in paths){string p=Path.GetFullPath(raw0);bool isSer=File.Exists(Path.Combine(p,"ser"));if(isSer){Need(paths.Length==1&&recordIds!=null,"ser requires explicit row IDs and encoding list");Need(recordIds!.Length==Bruker.ReadRaw(p,1024,null,false).Data.GetLength(0)&&recordIds.Distinct().Count()==recordIds.Length,"ser IDs must match raw records");}else Need(recordIds==null,"record_ids only applies to one ser");var j=Jcamp.Read(Path.Combine(p,"acqus"),true);JsonNode m;if(mapping==null){Need(j.Text("PULPROG","")=="stebpgp1s1d","Unknown chronogram: supply reviewed mapping");m=O(("gradient_index",6),("diffusion_delay_index",20),("pulse_index",30),("pulse_multiplier",2),("recovery_delay_index",16),("Delta_multiplier",1));}else{Need(B(mapping,"reviewed")&&!string.IsNullOrWhiteSpace(S(mapping,"source")),"Reviewed mapping and source required");m=mapping;}foreach(var k in new[]{"gradient_index","diffusion_delay_index","pulse_index","recovery_delay_index"}){double v=D(m,k);Need(double.IsFinite(v)&&v>=0&&v==Math.Floor(v),"Invalid Bruker index");}int gi=(int)D(m,"gradient_index");Pos(D(m,"pulse_multiplier"));Pos(D(m,"Delta_multiplier",1));var hash=new Dictionary<string,string>();foreach(var file in new[]{"acqus","pulseprogram","gpnam6"}){string f=Path.Combine(p,file);if(File.Exists(f))hash[file]=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant();}
 // The ID is the folder name. delta treats P values as microseconds, scaled by 1e-6 and the pulse
 // multiplier. The gradient shape name comes from the GPNAMn key, with the indexed GPNAM value as
 // fallback.
 rows.Add(O(("id",Path.GetFileName(p)),("probe",j.Text("PROBHD")),("pulse_program",j.Text("PULPROG")),("gradient_shape",j.Text("GPNAM"+gi,(j.At("GPNAM",gi) as object)?.ToString()??"")),("nucleus",j.Text("NUC1")),("percent",j.AtNumber("GPZ",gi)),("Delta_s",j.AtNumber("D",(int)D(m,"diffusion_delay_index"))*D(m,"Delta_multiplier",1)),("delta_s",1e-6*D(m,"pulse_multiplier")*j.AtNumber("P",(int)D(m,"pulse_index"))),("tau_s",j.AtNumber("D",(int)D(m,"recovery_delay_index"))),("temperature_k",j.Get("TE")),("solvent",j.Text("SOLVENT")),("source_path",p),("source_sha256",hash),("timing_mapping",m),("timing_warning","D16/default recovery is an approximation: review full RF/recovery chronogram")));
 // One acqus cannot give per-record gradients, so percent is cleared. The single row is copied
 // once per record ID with its index, which means Encoding must then be given an explicit inputs
 // list for these rows.
 if(isSer){var one=rows[0]!.DeepClone();rows.Clear();one["percent"]=null;for(int r=0;r<recordIds!.Length;r++){var row=one.DeepClone();row["id"]=recordIds[r];row["ser_record_index"]=r;rows.Add(row);}}}
 return rows;}}
