/*
 * Reads a JSON manifest of diffusion acquisitions and loads each referenced dataset through the
 * Bruker readers. Processed spectra are read directly; raw FIDs are first run through
 * Processing.ProcessRaw. One row is taken from each entry, and the rows are stacked into a complex
 * matrix with a single shared ppm axis and one b value per row. A cache keyed by path, mode and
 * procno means entries that take different rows of the same dataset load it only once.
 */
using System.Numerics;
using System.Text.Json;
namespace DiffusionInversion;
public sealed record MappedAcquisition(Complex[,] Data,double[] Ppm,double[] B,string ManifestPath);
public static class AcquisitionManifest{
 public static MappedAcquisition Load(string path){
  // Load strict v1 manifest, resolve paths relative to it, support processed and raw-FID modes.
  path=Path.GetFullPath(path);
  using var doc=JsonDocument.Parse(File.ReadAllText(path));
  var root=doc.RootElement;
  if(root.GetProperty("version").GetInt32()!=1||root.GetProperty("b_unit").GetString()!="s/m2")throw new ArgumentException("Manifest v1 and SI b required");
  var acqs=root.GetProperty("acquisitions").EnumerateArray().ToArray();
  if(acqs.Length<2)throw new ArgumentException("At least 2 observations required");
  // The cache key leaves out the row so that rows of one dataset share a single load, while the
  // seen key includes the row so mapping the same row twice throws.
  var cache=new Dictionary<string,(Complex[,] y,double[] ppm)>();var seen=new HashSet<string>();
  var rows=new List<Complex[]>();double[]? ppm=null;var b=new double[acqs.Length];
  for(int i=0;i<acqs.Length;i++){
   var a=acqs[i];var p=Path.GetFullPath(a.GetProperty("path").GetString()!,Path.GetDirectoryName(path)!);
   string mode=a.TryGetProperty("mode",out var m)?m.GetString()!:"processed";int row=a.TryGetProperty("row",out var r)?r.GetInt32():0;int procno=a.TryGetProperty("procno",out var pr)?pr.GetInt32():1;
   var key=p+"|"+mode+"|"+procno;if(!seen.Add(key+"|"+row))throw new ArgumentException("Duplicate acquisition mapping");
   if(!cache.ContainsKey(key)){
    // Real processed data is copied into Complex with zero imaginary parts, so both modes store
    // the same cache type.
    if(mode=="processed"){var s=Bruker.ReadProcessed(p,procno,null);var y=new Complex[s.Data.GetLength(0),s.Data.GetLength(1)];for(int rr=0;rr<y.GetLength(0);rr++)for(int cc=0;cc<y.GetLength(1);cc++)y[rr,cc]=s.Data[rr,cc];cache[key]=(y,s.Ppm);}
    else if(mode=="raw"){int? zf=null;double lb=0,ph0=0,ph1=0;bool rf=true;if(root.TryGetProperty("processing",out var proc))foreach(var prop in proc.EnumerateObject())switch(prop.Name){case "zero_fill":zf=prop.Value.GetInt32();break;case "line_broadening_hz":lb=prop.Value.GetDouble();break;case "phase0_deg":ph0=prop.Value.GetDouble();break;case "phase1_deg":ph1=prop.Value.GetDouble();break;case "remove_filter":rf=prop.Value.GetBoolean();break;default:throw new ArgumentException("Unknown processing option");}
     var raw=Bruker.ReadRaw(p,1024,null,false);var pd=Processing.ProcessRaw(raw,zf,lb,ph0,ph1,rf);cache[key]=(pd.Data,pd.Ppm);}
    else throw new ArgumentException("Unknown acquisition mode");
   }
   var(data,ax)=cache[key];if(row<0||row>=data.GetLength(0))throw new ArgumentException("Acquisition row outside data");
   // The first entry fixes the axis, and every later entry must match it in length and at each
   // point within 1e-10.
   if(ppm==null)ppm=ax;if(ppm.Length!=ax.Length||ppm.Zip(ax).Any(z=>Math.Abs(z.First-z.Second)>1e-10))throw new ArgumentException("Incompatible axes");
   rows.Add(Enumerable.Range(0,ppm.Length).Select(j=>data[row,j]).ToArray());
   b[i]=a.GetProperty("b").GetDouble();if(!double.IsFinite(b[i])||b[i]<0)throw new ArgumentException("Invalid b");
  }
  // Rows are appended in manifest order, so row i of the matrix pairs with b[i].
  var sig=new Complex[rows.Count,ppm!.Length];for(int r=0;r<rows.Count;r++)for(int c=0;c<ppm.Length;c++)sig[r,c]=rows[r][c];
  return new MappedAcquisition(sig,ppm,b,path);
 }
}
