/*
 * Reads Bruker experiment folders to resolve, for each experiment, a gradient strength and
 * diffusion timing, then groups experiments into candidate diffusion series. Inspect picks the
 * gradient channel, delay and pulse indices from explicit arguments, a built-in list of bipolar
 * pulse programs, or the pulseprogram file's comments, reads those values from acqus and packs a
 * JSON parameter snapshot. Discover finds folders containing acqus, inspects each one while
 * recording IO and format errors instead of stopping, and groups the results. It splits each group
 * at returns to the first gradient level and at temperature jumps, then numbers and annotates the
 * resulting series.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DiffusionInversion;

public static class AcquisitionDiscovery {
  /// <summary>
  /// Maps NaN and infinities to null, so unusable parameter values read as absent.
  /// </summary>
  static double? Finite(double x) => double.IsFinite(x) ? x : null;

  public static BrukerExperiment Inspect(string path, int? gi = null, int? di = null, int? pi = null, double? factor = null) {
    string root = Bruker.ExperimentPath(path);
    var p = Jcamp.Read(Path.Combine(root, "acqus"), strict: true);
    string pulprog = p.Text("PULPROG");
    string source = "unresolved";
    var warnings = new List<string>();
    bool manualTiming = di is not null || pi is not null || factor is not null;
    // The timing mapping is all or nothing: passing any of di, pi or factor requires all three.
    if (manualTiming && (di is null || pi is null || factor is null)) throw new ArgumentException("Supply all three timing mapping parameters");
    if (manualTiming) source = "explicit timing mapping";
    if (new[] { "stebpgp1s1d", "stebpgp1s", "ledbpgp2s", "dstebpgp3s" }.Contains(pulprog.ToLowerInvariant())) {
      // For these programs the gradient channel defaults to 6 unless given. Timing comes from D20
      // and twice P30 unless an explicit mapping was supplied.
      gi ??= 6; if (!manualTiming) { di = 20; pi = 30; factor = 2; source = "Bruker bipolar profile: D20 and 2*P30"; }
    }
    string pulsePath = Path.Combine(root, "pulseprogram");
    // Pulse-program comments override the built-in profile, but only without an explicit mapping.
    // They are used only when exactly one big-DELTA delay and one little-DELTA pulse are
    // documented.
    if (File.Exists(pulsePath) && !manualTiming) {
      var src = File.ReadAllLines(pulsePath, System.Text.Encoding.Latin1); var text = string.Join("\n", src.Where(x=>x.TrimStart().StartsWith(';')));
      var ds = Regex.Matches(text, @";\s*d(\d+)\s*:\s*diffusion time\s*\(big\s+DELTA\)", RegexOptions.IgnoreCase).Select(m=>m.Groups[1].Value).Distinct().ToArray();
      // A trailing "* 0.5" marks the pulse as half of little delta. For example, "; p30: gradient
      // pulse (little DELTA * 0.5)" yields pulse 30 with factor 2, and no multiplier yields factor
      // 1.
      var ps = Regex.Matches(text, @";\s*p(\d+)\s*:\s*gradient pulse\s*\(little\s+DELTA(?:\s*\*\s*(0\.5|1))?\)", RegexOptions.IgnoreCase).Select(m=>(m.Groups[1].Value,m.Groups[2].Value=="0.5")).Distinct().ToArray();
      if (ds.Length==1 && ps.Length==1) {
        // Drops everything after ';' on each line and finds active "pN:gpK" statements, so K names
        // the gradient channel that the documented pulse actually uses.
        var ch = Regex.Matches(string.Join("\n", src.Select(x=>x.Split(';')[0])), @"\bp"+ps[0].Item1+@"\s*:\s*gp(\d+)\b", RegexOptions.IgnoreCase).Select(m=>int.Parse(m.Groups[1].Value)).Distinct().ToArray();
        // Accepted only for a single channel that agrees with any caller-supplied gi; otherwise
        // the earlier values stand.
        if (ch.Length==1 && (gi is null || gi==ch[0])) { gi=ch[0]; di=int.Parse(ds[0]); pi=int.Parse(ps[0].Item1); factor=ps[0].Item2?2:1; source=$"pulseprogram comments and active P{pi}:GP{gi}; D{di}, {factor}*P{pi}"; }
      }
    }
    // Null indices compare false here and pass, so only present but negative or non-positive
    // values are rejected.
    if (gi < 0 || di < 0 || pi < 0 || factor is double f0 && (!double.IsFinite(f0) || f0 <= 0)) throw new ArgumentException("Invalid timing mapping");
    double? g = gi is int gi1 ? Finite(p.AtNumber("GPZ", gi1)) : null;
    double? d = di is int di1 ? Finite(p.AtNumber("D", di1)) : null;
    // The pulse value is scaled by 1e-6 and the factor. For example, 1000 with factor 2 gives
    // 0.002.
    double? po = pi is int pi1 ? Finite(p.AtNumber("P", pi1)) * factor * 1e-6 : null;
    if (g is null) warnings.Add("UNKNOWN_GRADIENT_CHANNEL: provide gradient_index");
    // Both timings are dropped if either is missing or not positive, so a half-resolved pair is
    // never returned.
    if (d is not > 0 || po is not > 0) { d = null; po = null; warnings.Add("UNRESOLVED_DIFFUSION_TIMING: metadata candidate only"); }
    string kind = File.Exists(Path.Combine(root, "ser")) ? "ser" : File.Exists(Path.Combine(root, "fid")) ? "fid" : "processed_only";
    string[] keys={"PULPROG","NUC1","SOLVENT","PROBHD","TD","SW_H","SFO1","RG","NS","P","D","GPNAM","GPX","GPY"};
    var raw = keys.ToDictionary(k=>k, k=>p.Get(k));
    var gpz=p.Get("GPZ") as object[]; var gpzU=gpz is null?null:(object[])gpz.Clone();
    // Blanks the chosen channel's GPZ entry in a cloned array, leaving the parsed array intact.
    // The index is offset by that array's origin.
    if(gpzU is not null && gi is int gi0){int idx=gi0-p.ArrayOrigins.GetValueOrDefault("GPZ");if(idx>=0&&idx<gpzU.Length)gpzU[idx]=null;} raw["GPZ"]=gpzU;
    raw["timing"] = new object?[]{di,pi,factor}; raw["gradient_index"]=gi; raw["array_origins"]=new[]{"P","D","GPZ","GPX","GPY"}.ToDictionary(k=>k, k=>p.ArrayOrigins.GetValueOrDefault(k));
    // The timestamp prefers DATE_START and falls back to DATE.
    return new BrukerExperiment(root,Path.GetFileName(root),pulprog,kind,g,gi,JsonSerializer.Serialize(raw),Finite(p.Number("DATE_START"))??Finite(p.Number("DATE")),Finite(p.Number("TE")),Finite(p.Number("DS")),warnings.ToArray(),d,po,source);
  }

  public static Discovery Discover(string root,int? gi=null,double temperatureToleranceK=.5,bool recursive=false,int maxDepth=3,int? di=null,int? pi=null,double? factor=null) {
    if(temperatureToleranceK<0||maxDepth<1) throw new ArgumentException("Invalid discovery options");
    root=Path.GetFullPath(root);
    // The root is searched in one of three ways: the root itself if it holds acqus, its immediate
    // children, or a recursive search. In the recursive case, depth counts path segments below
    // root, so root/a/b has depth 2.
    string[] paths = File.Exists(Path.Combine(root,"acqus")) ? [root] : !recursive ? Directory.GetDirectories(root).Where(x=>File.Exists(Path.Combine(x,"acqus"))).ToArray() : Directory.EnumerateFiles(root,"acqus",SearchOption.AllDirectories).Select(Path.GetDirectoryName).Where(x=>x is not null&&Path.GetRelativePath(root,x).Split(Path.DirectorySeparatorChar).Length<=maxDepth).Select(x=>x!).ToArray();
    var exps=new List<BrukerExperiment>(); var errors=new List<Dictionary<string,string>>();
    // Ordinal ordering keeps results deterministic. Only IO, data and format failures are captured
    // as errors.
    foreach(var path in paths.Order(StringComparer.Ordinal)) try { exps.Add(Inspect(path,gi,di,pi,factor)); } catch(Exception exc) when(exc is IOException or InvalidDataException or FormatException) { errors.Add(new(){["path"]=path,["error"]=exc.Message}); }
    var tentative=new List<(List<BrukerExperiment> Items,bool Chrono,bool Explicit)>();
    // Experiments of kind ser, or with no resolved gradient, key on their own path and so form
    // separate groups.
    foreach(var grp in exps.GroupBy(x=>(Parent:Path.GetDirectoryName(x.Path)!,Sig:x.Signature,x.Kind,Dir:x.Kind=="ser"||x.Gradient is null?x.Path:""))) {
      // Chronological order is used only when every timestamp exists and all are distinct.
      bool chrono=grp.All(e=>e.Timestamp is not null)&&grp.Select(e=>e.Timestamp).Distinct().Count()==grp.Count();
      var ordered=chrono?grp.OrderBy(e=>e.Timestamp).ThenBy(e=>e.Gradient).ThenBy(e=>e.Path,StringComparer.Ordinal):grp.OrderBy(e=>e.Gradient).ThenBy(e=>e.TemperatureK??double.PositiveInfinity).ThenBy(e=>e.Path,StringComparer.Ordinal);
      var chunks=new List<List<BrukerExperiment>>(); var cur=new List<BrukerExperiment>(); bool prefix=false;
      // A new chunk starts when the gradient returns to the chunk's first level after at least two
      // distinct levels. For example, gradients 1,2,3,1,2,3 split into two chunks. The prefix flag
      // ends up set for every chunk of the group once any split occurs.
      foreach(var e in ordered){ if(chrono&&cur.Count>0&&e.Gradient==cur[0].Gradient&&cur.Select(x=>x.Gradient).Distinct().Count()>=2){chunks.Add(cur);cur=[];prefix=true;} cur.Add(e);} if(cur.Count>0)chunks.Add(cur);
      // Each temperature is compared with the chunk's first temperature, not the previous one. A
      // missing temperature never causes a split.
      foreach(var chunk in chunks){cur=[];foreach(var e in chunk){if(cur.Count>0&&e.TemperatureK is not null&&cur[0].TemperatureK is not null&&Math.Abs(e.TemperatureK.Value-cur[0].TemperatureK.Value)>temperatureToleranceK){tentative.Add((cur,chrono,prefix));cur=[];}cur.Add(e);}if(cur.Count>0)tentative.Add((cur,chrono,prefix));}
    }
    var series=new List<BrukerSeries>();
    foreach(var t in tentative.OrderBy(x=>Path.GetDirectoryName(x.Items[0].Path),StringComparer.Ordinal).ThenBy(x=>x.Items.Min(e=>e.Timestamp??double.PositiveInfinity)).ThenBy(x=>x.Items[0].Signature,StringComparer.Ordinal)) {
      var items=t.Items; var first=items[0]; var warn=items.SelectMany(x=>x.Warnings).Distinct().ToList(); var g=items.Select(x=>x.Gradient).ToArray();
      // The quality warnings apply only to non-ser series.
      if(first.Kind!="ser"){ if(items.Count<3)warn.Add("SHORT_SERIES"); if(g.Distinct().Count()<2)warn.Add("NO_GRADIENT_VARIATION"); if(g.Distinct().Count()<items.Count)warn.Add("REPEATED_LEVELS: replicates or unresolved sweeps; use manifest"); if(!t.Chrono)warn.Add("NO_UNIQUE_CHRONOLOGY: ordered by gradient; no folder-based run boundaries"); if(t.Explicit)warn.Add("REPEATED_SWEEP_BOUNDARY: candidate split from return to initial level; repeats remain ambiguous"); }
      var sources=new List<string>{"physical-family-v2: matching P/D and acquisition metadata",first.TimingSource,"folder IDs do not determine membership","b calibration not inferred"}; if(items.Select(x=>x.DummyScans).Distinct().Count()>1)sources.Add("DS changes recorded; no rescaling applied");
      // IDs such as run-0001 follow the sorted order. Timing values come from the series' first
      // experiment.
      series.Add(new($"run-{series.Count+1:0000}",items.Select(x=>x.Path).ToArray(),items.Select(x=>x.Expno).ToArray(),first.PulseProgram,first.Kind,g,sources.ToArray(),warn.ToArray(),first.DiffusionTimeS,first.GradientDurationS,first.TimingSource));
    }
    return new Discovery(series.ToArray(),exps.ToArray(),errors.ToArray());
  }
}
